using Jalnotec.Data;
using Jalnotec.Pim.Example;

// Runs one job of the connector as the platform's integration job runner does:
//   dotnet run --project example -- <JobName> [commerce.json] [pim.json]
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: <JobName> [commerce data file] [PIM data file]");
    return 2;
}

var dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
var commerceFile = args.Length > 1 ? args[1] : Path.Combine(dataFolder, "commerce.json");
var pimFile = args.Length > 2 ? args[2] : Path.Combine(dataFolder, "pim.json");

using var run = JobRun.Start(commerceFile, pimFile, Console.Out);
var jobLogger = new JobLogger(Console.Out);
try
{
    var postprocessor = run.Execute(args[0], jobLogger);
    Console.WriteLine($"Job {args[0]} done: {postprocessor.IntegrationJob.RecordCount} records, {postprocessor.IntegrationJob.RecordsAdded} added.");
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine($"Job {args[0]} failed: {ex}");
    return 1;
}
