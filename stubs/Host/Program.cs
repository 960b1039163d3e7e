// Stand-in for the programming system: loads an algorithm, puts a simulated part
// in its socket and runs the jobs given on the command line, in order.
//   dotnet run --project stubs/Host -- ALGORITHM PART JOB...
// JOB: program=FILE verify=FILE read=FILE erase blankcheck emptysocket continuity info,
// and --bce=NAME (a JobBceProcess name) for the program and verify jobs after it.
using System;
using System.IO;
using ViperHost;

if (args.Length < 3)
{
    Console.WriteLine("usage: ALGORITHM PART JOB...  (JOB: program=FILE verify=FILE read=FILE erase blankcheck emptysocket continuity info --bce=NAME)");
    return 1;
}

var runner = new JobRunner(args[0], new SimulatedSocket(args[1]));
bool allPassed = true;
foreach (string job in args[2..])
{
    if (job.StartsWith("--bce="))
    {
        runner.Bce = job["--bce=".Length..];
        continue;
    }

    string[] parts = job.Split('=', 2);
    string file = parts.Length > 1 ? parts[1] : null;
    bool pass;
    switch (parts[0])
    {
        case "program": pass = runner.Program(File.ReadAllBytes(file)); break;
        case "verify": pass = runner.Verify(File.ReadAllBytes(file)); break;
        case "read":
            pass = runner.Read(out byte[] image);
            if (pass) File.WriteAllBytes(file, image);
            break;
        case "erase": pass = runner.Erase(); break;
        case "blankcheck": pass = runner.BlankCheck(); break;
        case "emptysocket": pass = runner.EmptySocket(); break;
        case "continuity": pass = runner.Continuity(); break;
        case "info": pass = runner.Info(); break;
        default:
            Console.WriteLine($"unknown job '{job}'");
            pass = false;
            break;
    }
    Console.WriteLine($"{job}: {(pass ? "PASS" : "FAIL")}");
    allPassed &= pass;
}
return allPassed ? 0 : 1;
