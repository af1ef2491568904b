/*
 * Builds a self-contained HTML page that plays a carousel of trailer videos in an embedded web
 * view. Create checks the origin and the trailer list, resolves each clip's video and poster
 * against the origin, and makes a per-page nonce that the Content-Security-Policy, the inline
 * style and the inline script all share. Localized strings are HTML-encoded where they sit in
 * markup and JSON-serialized where the script reads them. The script calls back through
 * window.invokeCSharpAction, sending ReadyMessage as soon as it runs and 'close' from the error
 * panel, and it exposes pauseTrailer and startTrailer on window.
 */
using System;
using System.Net;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using Evvovel.Arc.Updater.Playtesting;

namespace Evvovel.Arc.Updater.AvaloniaHost {
    public static class UpdaterTrailerDocument {
        /// <summary>
        /// Posted as a JSON string literal at the end of the page script, right after the first
        /// clip is chosen and startTrailer is exposed.
        /// </summary>
        public const string ReadyMessage = "playtesting-trailer-dom-ready-v1";

        /// <summary>
        /// Accepts only an absolute https URI with no user info, a path of exactly "/", and an
        /// empty query and fragment, so it names a bare origin.
        /// </summary>
        public static bool SafeOrigin(Uri origin) => origin is { IsAbsoluteUri: true, Scheme: "https", UserInfo.Length: 0, AbsolutePath: "/", Query.Length: 0, Fragment.Length: 0
        };

        /// <param name="origin">Absolute origin</param>
        public static string Create(Uri origin, IReadOnlyList<PlaytestingLauncherTrailer> trailers, UpdaterTextCatalog texts, int initialIndex = 0) {
            // Rejects an empty list, more than six trailers, any trailer whose IsValid is false,
            // and an initialIndex outside 0..Count-1; with three trailers, an initialIndex of 3
            // throws.
            if (!SafeOrigin(origin)
                || trailers.Count == 0 || trailers.Count > 6 || trailers.Any(t => !t.IsValid)
                || initialIndex is < 0 || initialIndex >= trailers.Count) {
                throw new ArgumentException("Invalid public trailer selection.");
            }

            // Each video and poster URL is resolved against the origin into an absolute URI. The
            // duration becomes minutes:seconds, so 125 seconds gives "2:05", and a non-positive
            // duration gives an empty string, which leaves it out of the label.
            var clips = trailers.Select(t => new {
                video = new Uri(origin, t.VideoUrl).AbsoluteUri,
                poster = new Uri(origin, t.PosterUrl).AbsoluteUri,
                duration = t.DurationSeconds > 0 ? $"{t.DurationSeconds / 60}:{t.DurationSeconds % 60:00}" : ""
            }).ToArray();
            // 18 random bytes encode to exactly 24 Base64 characters with no padding; because the
            // nonce is new for each page, only the style and script blocks written here carry a
            // matching value.
            var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            // The policy blocks everything by default, then allows images only from the listed
            // poster URLs and media only from the listed video URLs; it is HTML-encoded because it
            // sits inside a quoted attribute.
            var csp = $"default-src 'none'; img-src {string.Join(' ', clips.Select(c => c.poster))}; " +
                $"media-src {string.Join(' ', clips.Select(c => c.video))}; style-src 'nonce-{nonce}'; script-src 'nonce-{nonce}'; " +
                "base-uri 'none'; form-action 'none'; frame-src 'none'; object-src 'none'";
            // Localized text placed in markup or attributes goes through HTML encoding, while the
            // script's title is the JSON-serialized raw text, because the script sets it through
            // textContent.
            string Text(string key) => HtmlEncode(texts.Resolve(key));
            // Every pause and start bumps generation, and results from play() or the 15-second
            // load timeout only act if generation still equals the request value they captured, so
            // switching clips or hiding the page discards stale outcomes. choose wraps the index
            // modulo the clip count, so "previous" from clip 0 of 3 selects index 2. A
            // NotAllowedError from play() brings back the poster and play button instead of the
            // error panel.
            return (
$"<!doctype html><html lang=\"{HtmlEncode(texts.Language)}\"><head><meta charset=\"utf-8\">\n" +
$"<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"referrer\" content=\"no-referrer\">\n" +
$"<meta http-equiv=\"Content-Security-Policy\" content=\"{HtmlEncode(csp)}\"><title>{Text("trailer.title")}</title>\n" +
$"<style nonce=\"{nonce}\">\n" +
"*{box-sizing:border-box}html,body{margin:0;width:100%;height:100%;background:#0e1a27;color:#f3f8fc;font:13px system-ui,sans-serif;overflow:hidden}\n" +
"body{display:grid;grid-template-rows:minmax(0,1fr) 44px}.screen{position:relative;min-height:0;background:#050c14;overflow:hidden}\n" +
"#poster,video{width:100%;height:100%;display:block;object-fit:contain}#poster{object-fit:cover}\n" +
"button{color:#f3f8fc;background:#16283a;border:1px solid #6f8fa8;cursor:pointer;font:inherit;min-height:44px;min-width:44px;border-radius:4px}\n" +
"button:hover{background:#24465e}button:focus-visible,video:focus-visible{outline:3px solid #41ccff;outline-offset:-3px}\n" +
"#play{position:absolute;inset:0;border:0;border-radius:0;background:transparent;display:flex;align-items:center;justify-content:center}\n" +
"#play span{display:grid;place-items:center;width:60px;height:52px;background:#08131feF;border:1px solid #cdeeff;border-radius:10px;font-size:27px;padding-left:3px}\n" +
"#play:hover span{background:#24465e}nav{display:flex;align-items:center;justify-content:space-between;gap:4px}#label{text-align:center;flex:1;font-size:12px;font-weight:600;line-height:1.4}\n" +
"#error{position:absolute;inset:0;background:#0e1a27;display:flex;flex-wrap:wrap;align-content:center;justify-content:center;gap:8px;padding:8px;text-align:center}\n" +
"#error p{width:100%;margin:0;font-size:12px}#error button{flex:1 1 0;min-width:0;padding:3px 5px;font-size:12px} [hidden]{display:none!important}\n" +
"</style></head><body>\n<div class=\"screen\"><img id=\"poster\" alt=\"\" referrerpolicy=\"no-referrer\">\n" +
$"<video id=\"video\" hidden controls playsinline preload=\"none\" controlslist=\"nodownload noremoteplayback\" disablepictureinpicture aria-label=\"{Text("trailer.title")}\"></video>\n" +
$"<button id=\"play\" type=\"button\" aria-label=\"{Text("trailer.play")}\"><span aria-hidden=\"true\">▶</span></button>\n" +
$"<div id=\"error\" role=\"status\" hidden><p>{Text("trailer.failed")}</p><button id=\"retry\" type=\"button\">{Text("trailer.retry")}</button><button id=\"close\" type=\"button\">{Text("action.close")}</button></div></div>\n" +
$"<nav aria-label=\"{Text("trailer.title")}\"><button id=\"previous\" type=\"button\" aria-label=\"{Text("trailer.previous")}\">‹</button><span id=\"label\" aria-live=\"polite\"></span><button id=\"next\" type=\"button\" aria-label=\"{Text("trailer.next")}\">›</button></nav>\n" +
$"<script nonce=\"{nonce}\">\n'use strict';\nconst clips={JsonSerializer.Serialize(clips)},title={JsonSerializer.Serialize(texts.Resolve("trailer.title"))};\n" +
$"const video=document.getElementById('video'),poster=document.getElementById('poster'),play=document.getElementById('play'),error=document.getElementById('error');let index=0,generation=0,loadTimeout;\nfunction pause(){{generation++;clearTimeout(loadTimeout);video.pause();}}window.pauseTrailer=pause;\n" +
$"function choose(i){{pause();video.removeAttribute('src');video.load();video.hidden=true;index=(i+clips.length)%clips.length;poster.src=clips[index].poster;poster.hidden=false;play.hidden=false;error.hidden=true;document.getElementById('label').textContent=title+' '+(index+1)+' / '+clips.length+(clips[index].duration?' · '+clips[index].duration:'');}}\n" +
$"async function start(){{const request=++generation;clearTimeout(loadTimeout);error.hidden=true;video.src=clips[index].video;video.hidden=false;poster.hidden=true;play.hidden=true;video.focus();loadTimeout=setTimeout(()=>{{if(generation===request)failed();}},15000);try{{await video.play();if(generation===request)clearTimeout(loadTimeout);}}catch(e){{if(generation===request){{if(e.name==='NotAllowedError'){{pause();video.hidden=true;poster.hidden=false;play.hidden=false;}}else failed();}} }} }}\n" +
$"function failed(){{pause();video.removeAttribute('src');video.load();error.hidden=false;}}\n" +
$"play.addEventListener('click',start);document.getElementById('retry').addEventListener('click',start);\nvideo.addEventListener('error',()=>{{if(video.getAttribute('src'))failed();}});\n" +
$"document.getElementById('previous').addEventListener('click',()=>choose(index-1));document.getElementById('next').addEventListener('click',()=>choose(index+1));\n" +
$"document.getElementById('close').addEventListener('click',()=>{{pause();if(window.invokeCSharpAction)window.invokeCSharpAction('close');}});\n" +
$"document.addEventListener('visibilitychange',()=>{{if(document.hidden)pause();}});window.addEventListener('pagehide',pause);\n" +
$"if(clips.length===1){{document.getElementById('previous').hidden=true;document.getElementById('next').hidden=true;}}choose({initialIndex});window.startTrailer=start;\n" +
"// Readiness must not wait for the poster's network request or the window load event.\n" +
$"if(typeof window.invokeCSharpAction==='function')window.invokeCSharpAction({JsonSerializer.Serialize(ReadyMessage)});\n" +
"</script></body></html>");
        }

        /// <summary>
        /// Delegates to WebUtility.HtmlEncode, which escapes characters such as &lt;, &gt;, &amp;
        /// and quotes.
        /// </summary>
        internal static string HtmlEncode(string text) => WebUtility.HtmlEncode(text);
    }
}
