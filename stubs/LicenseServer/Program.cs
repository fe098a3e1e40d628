// Starts the stand-in licence server (see RefusingLicenseServer.cs): dotnet run --project stubs/LicenseServer -- [port]
using CueTimer.Stubs.LicenseServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5199;
await RefusingLicenseServer.Create(port).RunAsync();
