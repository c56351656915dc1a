/*
 * Runs the program named on the command line as a Job and prints each status, progress and message
 * change. Ctrl+C cancels the job. The exit code is 0 only when the job ends Completed, 1
 * otherwise, and 2 when no program is given.
 */
using System;
using System.Diagnostics;
using P_Engine;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: RunJob <program> [arguments...]");
    return 2;
}

var command = new ProcessStartInfo(args[0]);
foreach (var argument in args[1..]) command.ArgumentList.Add(argument);

using var job = new Job(args[0], command);
job.PropertyChanged += (_, e) =>
{
    switch (e.PropertyName)
    {
        case nameof(Job.Status): Console.WriteLine($"Status: {job.Status}"); break;
        case nameof(Job.Progress): Console.WriteLine($"Progress: {job.Progress}"); break;
        case nameof(Job.Message): Console.WriteLine($"Message: {job.Message}"); break;
    }
};
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process alive, so the job can finish as canceled and the final line
    // still prints.
    e.Cancel = true;
    job.Cancel();
};

job.Start();
await job.Completion!;
Console.WriteLine($"Final: {job.Status}, {job.Progress}%, {job.Message}, {job.ElapsedTime}");
return job.Status == JobStatus.Completed ? 0 : 1;
