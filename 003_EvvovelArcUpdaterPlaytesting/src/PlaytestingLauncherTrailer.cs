/*
 * Validates launcher trailers read from JSON and reduces a list of them to a small set of valid
 * entries with unique ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace Evvovel.Arc.Updater.Playtesting;public sealed record PlaytestingLauncherTrailer{[JsonPropertyName("id")]public long Id{get;init;}
[JsonPropertyName("video_url")]public string VideoUrl{get;init;}=""; [JsonPropertyName("poster_url")]public string PosterUrl{get;init;}=""; [JsonPropertyName("duration_seconds")]public int DurationSeconds{get;init;}
/// <summary>
/// A trailer needs a positive id, a duration from zero to 86400 seconds, and valid video and poster
/// paths.
/// </summary>
public bool IsValid=>Id>0&&DurationSeconds>=0&&DurationSeconds<=86400&&ValidPath(VideoUrl,false)&&ValidPath(PosterUrl,true);
/// <summary>
/// Video paths must sit under /site-assets/videos/ and end in .mp4, while posters may also sit
/// under /site-assets/image/ and end in jpg, jpeg, png or webp, so "/site-assets/image/a.png"
/// passes only as a poster.
/// </summary>
public static bool ValidPath(string path,bool poster)=>path is{Length:>0 and <=500}&&!path.Contains("..",StringComparison.Ordinal)&&!path.Contains("//",StringComparison.Ordinal)&&Regex.IsMatch(path,poster?@"\A/site-assets/(?:videos|image)/[A-Za-z0-9_/-][A-Za-z0-9/_.-]*\.(?:jpe?g|png|webp)\z":@"\A/site-assets/videos/[A-Za-z0-9_/-][A-Za-z0-9/_.-]*\.mp4\z",RegexOptions.CultureInvariant);
/// <summary>
/// Null input yields an empty list, null or invalid entries are dropped, the first trailer per id
/// wins, and at most six remain.
/// </summary>
public static IReadOnlyList<PlaytestingLauncherTrailer> SafeList(IEnumerable<PlaytestingLauncherTrailer>trailers)=>(trailers??Array.Empty<PlaytestingLauncherTrailer>()).Where(t=>t!=null&&t.IsValid).DistinctBy(t=>t.Id).Take(6).ToArray();}
