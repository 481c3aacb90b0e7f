// The README's example: a dispatcher and two workers of one group, on the queue server that
// stubs/azurite/start.sh starts. Work of three types and one broadcast are sent; each worker
// prints what it receives.
using System;
using System.Threading;
using AffinityGrid.Core;
using Microsoft.Samples.ServiceHosting.StorageClient;

/// <summary>
/// Prints every work item, stop and broadcast it gets. Each work item and each broadcast also
/// signals the shared countdown, so Main can wait until everything has arrived.
/// </summary>
class PrintingWorker : Worker
{
    readonly string _name;
    readonly CountdownEvent _received;

    public PrintingWorker(string name, string group, StorageAccountInfo account, CountdownEvent received)
        : base(group, account)
    {
        _name = name;
        _received = received;
    }

    /// <summary>
    /// Each worker reads its queue every 200 ms.
    /// </summary>
    protected override int ReceivePollingInterval { get { return 200; } }

    protected override void DoWork(string workType, string data)
    {
        Console.WriteLine("{0} got work of type {1}: {2}", _name, workType, data);
        _received.Signal();
    }

    protected override void StopWork(string workType)
    {
        Console.WriteLine("{0} stops work of type {1}", _name, workType);
    }

    protected override void StopAllWork()
    {
        Console.WriteLine("{0} stops all work", _name);
    }

    public override void DoBroadcast(string data)
    {
        Console.WriteLine("{0} got the broadcast: {1}", _name, data);
        _received.Signal();
    }
}

static class Program
{
    static int Main()
    {
        // True selects path-style URIs, so the account name becomes the first path segment of the
        // local queue endpoint.
        var account = new StorageAccountInfo(new Uri("http://127.0.0.1:10001/"), true, "devstoreaccount1",
            "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==");
        // A random group suffix gives this run queues of its own. The 200 ms polls and the 3000 ms
        // first delay keep the run to seconds.
        var settings = new WorkDispatcherSettings()
        {
            Group = "example" + Guid.NewGuid().ToString("N").Substring(0, 8),
            StorageAccount = account,
            DispatchQueuePollInterval = 200,
            WorkerQueuePollIntervalDuringStartup = 200,
            PostStartupWorkerQueuePollInterval = 200,
            OneTimeDelayBeforeDispatchQueueReadMS = 3000,
            ReconfirmWaitMS = 1000
        };
        string[] workTypes = { "orders", "invoices", "shipments" };
        int itemsPerType = 2;
        // Three types with two items each give 6 work signals. The broadcast reaches both workers
        // for 2 more, 8 in all.
        var received = new CountdownEvent(workTypes.Length * itemsPerType + 2);
        var workers = new[]
        {
            new PrintingWorker("worker A", settings.Group, account, received),
            new PrintingWorker("worker B", settings.Group, account, received)
        };
        foreach (var worker in workers)
        {
            worker.Start();
        }
        var dispatcher = new WorkDispatcher(settings);
        dispatcher.Start();

        foreach (var workType in workTypes)
        {
            for (int i = 1; i <= itemsPerType; i++)
            {
                dispatcher.DispatchWork(workType, workType + " #" + i);
            }
        }
        dispatcher.Broadcast("hello, all workers");

        // Returns false if fewer than 8 signals come within 60 s.
        bool arrived = received.Wait(TimeSpan.FromSeconds(60));
        Console.WriteLine(arrived ? "Everything arrived." : "Timed out before everything arrived.");
        dispatcher.Stop();
        foreach (var worker in workers)
        {
            worker.Stop();
        }
        // The exit code is 0 only when every item arrived.
        return arrived ? 0 : 1;
    }
}
