// Does the host's part: runs one full import of the AFAS datasource with the settings file named
// as first argument and an optional IntegrationGuid as second, then prints the fields and rows.
using RUCS2017DatasourceAFAS;
using System;
using System.IO;
using System.Linq;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Example <settings.json> [IntegrationGuid]");
    return 2;
}
TDatasourceAFAS datasource = new TDatasourceAFAS();
if (args.Length > 1)
{
    datasource.IntegrationGuid = args[1];
}
datasource.LogEvent += (aLevel, aMessage) => Console.WriteLine(aLevel + ": " + aMessage);
try
{
    var rows = datasource.Import(File.ReadAllText(args[0]), true, 4);
    if (datasource.Failed)
    {
        Console.Error.WriteLine("Import failed.");
        return 1;
    }
    Console.WriteLine(string.Join("\t", datasource.Fields.Select(f => f.Identifier)));
    foreach (string[] row in rows)
    {
        Console.WriteLine(string.Join("\t", row));
    }
    return 0;
}
catch (Exception E)
{
    Console.Error.WriteLine(E.Message);
    return 1;
}
