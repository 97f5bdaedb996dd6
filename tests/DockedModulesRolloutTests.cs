/*
 * Runs the rollout recorder against a temporary folder that stands in for the product's registry
 * key, a container file and a process folder. The first test runs the service on a thread and
 * checks that replacing the container changes the committed answer. The theory checks which
 * combinations of cohort, container variables, permile and a running counted process lead to a
 * recorded value, a committed value, or neither.
 */
using System;
using System.IO;
using System.Threading;
using OfficeSuite.TagManager.MsTagManager.Fetch;
using OfficeSuite.TagManager.MsTagManager.Types;
using QuareFen.Core.Contracts;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Diagnostics;
using Xunit;

namespace QuareFen.TagManagerDownloader.Service.Tests;
public sealed class DockedModulesRolloutTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every case gets its own empty folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly ILogger logger = new ConsoleLogger();

    private string ContainerFile => Path.Combine(this.folder, "GTM-1.json");

    [Fact]
    public void Run_RecordsAtStartAndOnEachNewContainerUntilCancelled()
    {
        WriteValue("DockedModulesNewUser", "1");
        WriteContainer("{\"New\": \"true\"}", "{\"permile\": \"250\"}");
        var service = new DockedModulesRolloutService(
            CreateRecorder(), new DownloaderConfiguration("", "GTM-1", ContainerFile, 60), this.logger);
        using var cancellation = new CancellationTokenSource();
        var thread = new Thread(() => service.Run(cancellation.Token));
        thread.Start();

        // SpinUntil returns false after 10 seconds, so a missing commit fails the assert instead
        // of hanging the test.
        Assert.True(SpinWait.SpinUntil(() => ReadValue("DockedModulesEnabled") == "1", 10000));
        Assert.Equal("1", ReadValue("DockedModulesRecorded"));

        // The new container is written beside the file and renamed onto it, so the service never
        // reads a half-written file.
        File.WriteAllText(ContainerFile + ".tmp", "{\"variables\": {\"New\": \"false\"}, \"dataLayer\": {\"permile\": \"250\"}}");
        File.Move(ContainerFile + ".tmp", ContainerFile, true);

        Assert.True(SpinWait.SpinUntil(() => ReadValue("DockedModulesEnabled") == "0", 10000));
        cancellation.Cancel();
        // This passes only if Run returns within 10 seconds of cancellation.
        Assert.True(thread.Join(10000));
    }

    [Theory]
    [InlineData(null, "{\"New\": \"true\"}", "{\"permile\": \"250\"}", false, null, null)]
    [InlineData("0", "{\"New\": \"true\", \"Existing\": \"false\"}", "{\"permile\": \"250\"}", false, "0", "0")]
    [InlineData("1", "{\"Existing\": \"true\"}", "{\"permile\": \"250\"}", false, null, null)]
    [InlineData("1", "{\"New\": \"true\"}", "{}", false, null, null)]
    [InlineData("1", "{\"New\": \"true\"}", "{\"permile\": \"-1\"}", false, null, null)]
    [InlineData("1", "{\"New\": \"true\"}", "{\"permile\": \"abc\"}", false, null, null)]
    [InlineData("1", "{\"New\": \"true\"}", "{\"permile\": \"250\"}", true, "1", null)]
    public void Record_KeepsItsRules(string newUser, string variables, string dataLayer, bool countedProcessRuns, string recorded, string enabled)
    {
        if (newUser != null)
        {
            WriteValue("DockedModulesNewUser", newUser);
        }

        if (countedProcessRuns)
        {
            Directory.CreateDirectory(Path.Combine(this.folder, "processes"));
            // The file is named after this test's own live process and holds type 1, which is
            // counted, so the registry reports it as running and the commit is expected to wait.
            File.WriteAllText(Path.Combine(this.folder, "processes", Environment.ProcessId.ToString()), "1");
        }

        WriteContainer(variables, dataLayer);

        CreateRecorder().Record();

        // A null means the value file was never written, for example (null, null) when the
        // recorder records nothing.
        Assert.Equal((recorded, enabled), (ReadValue("DockedModulesRecorded"), ReadValue("DockedModulesEnabled")));
    }

    public void Dispose()
    {
        Directory.Delete(this.folder, true);
    }

    /// <summary>
    /// The rooted Product path is used as the key folder, "New" and "Existing" are the names given
    /// to the recorder, and process type 1 is counted.
    /// </summary>
    private DockedModulesRolloutRecorder CreateRecorder() => new DockedModulesRolloutRecorder(
        new DockedModulesRolloutConfiguration(Path.Combine(this.folder, "Product"), "New", "Existing", new[] { 1 }),
        () => new Owned<ITagManagerProxy>(new TagManagerProxy(new JsonTagManagerLoader().Load(ContainerFile))),
        new FolderProcessRegistry(Path.Combine(this.folder, "processes")),
        this.logger);

    private void WriteContainer(string variables, string dataLayer)
    {
        // The doubled braces become literal braces, so ("{\"New\": \"true\"}", "{}") writes
        // {"variables": {"New": "true"}, "dataLayer": {}}.
        File.WriteAllText(ContainerFile, $"{{\"variables\": {variables}, \"dataLayer\": {dataLayer}}}");
    }

    private void WriteValue(string name, string value)
    {
        Directory.CreateDirectory(Path.Combine(this.folder, "Product"));
        File.WriteAllText(Path.Combine(this.folder, "Product", name), value);
    }

    private string ReadValue(string name)
    {
        var path = Path.Combine(this.folder, "Product", name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
