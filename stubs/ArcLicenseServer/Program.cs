// Stands in for the ARC licence server that Evvovel.Arc.ArcClient calls (api/v1/activate,
// api/v1/license/refresh, api/v1/license/status, api/v1/content/public-online-keys).
// It always refuses: every call gets a non-2xx answer with the error body ArcClient reads and an
// X-Request-ID header. It never returns a licence, a key bundle or an active status.
// Start: dotnet run --project stubs/ArcLicenseServer -- --urls http://127.0.0.1:5070
using ArcLicenseServer;

await ArcLicenseServerStandIn.Build(args).RunAsync();
