// Stand-ins started by hand: SAP Business One's Service Layer and the e-CF API, one process,
// each on its port from stubs.json (or --sap:puerto=… --ecf:puerto=…).
using EcfSapAgente.Stubs;

var (sap, ecf) = await Standins.Iniciar(args);
Console.WriteLine($"Service Layer (stand-in): {sap.Urls.First()}/b1s/v1");
Console.WriteLine($"API e-CF (stand-in): {ecf.Urls.First()}/api/public/sap/v1");
await Task.WhenAll(sap.WaitForShutdownAsync(), ecf.WaitForShutdownAsync());
