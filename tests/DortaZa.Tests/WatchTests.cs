/*
 * Drives HostWatch.RunAsync on a worker thread against the test service: stdin answers each
 * pending request in turn, the view policy grants plain view requests by itself and hands others
 * to the prompt, and a disposed tray leads to rejection. Each run must return 0 after its token is
 * cancelled.
 */
namespace CaltaTia.Host.Tests;

public class WatchTests
{
    private static (Task<int> Watch, CancellationTokenSource Stop) Watch(string path, AutoAcceptPolicy policy, string stdin)
    {
        var config = HostConfig.Load(path);
        var api = new ApiClient(config);
        var stop = new CancellationTokenSource();
        // Used to redirect the console and stdin and reset Harness.Out; it also starts Main with
        // no arguments, and that task is ignored.
        Harness.Start(stdin);
        return (Task.Run(() => HostWatch.RunAsync(config, api, policy, null, true, null, new WatchEventSink(), stop.Token)), stop);
    }

    [Fact]
    public void Watch_asks_on_stdin_and_answers_each_request()
    {
        var path = Harness.Enrolled();
        var full = Harness.Session(path, "view", "control");
        var view = Harness.Session(path, "view", "control");
        var refused = Harness.Session(path, "view");
        // The answers S, V and N are consumed in order, so the sessions are expected in creation
        // order: full grant, view only, rejection.
        var (watch, stop) = Watch(path, AutoAcceptPolicy.Off, "S\nV\nN\n");
        foreach (var (session, granted) in new[] { (full, "[\"view\",\"control\"]"), (view, "[\"view\"]") })
        {
            Harness.WaitFor(() => Harness.State(session) == "active");
            // Spaces are stripped so the raw JSON array compares regardless of formatting.
            Assert.Equal(granted, Harness.Operator("GET", "sessions/" + session).GetProperty("granted_permissions").GetRawText().Replace(" ", ""));
            Harness.Operator("POST", "sessions/" + session + "/end");
        }
        Harness.WaitFor(() => Harness.State(refused) == "rejected");
        stop.Cancel();
        Assert.Equal(0, watch.GetAwaiter().GetResult());
        var output = Harness.Out.ToString();
        // The watch output must carry a consent_required event and then a rejected state event for
        // the refused session.
        Assert.Contains("\"type\":\"consent_required\",\"session\":{\"id\":\"" + refused, output);
        Assert.Contains("\"state\":\"rejected\",\"session\":\"" + refused, output);
    }

    [Fact]
    public void Auto_accept_view_grants_a_view_request_and_asks_for_unknown_permissions()
    {
        var path = Harness.Enrolled();
        var plain = Harness.Session(path, "view");
        var audio = Harness.Session(path, "view", "audio");
        var (watch, stop) = Watch(path, AutoAcceptPolicy.View, "");
        Harness.WaitFor(() => Harness.State(plain) == "active");
        Harness.Operator("POST", "sessions/" + plain + "/end");
        // The audio request is not auto-granted, and with empty stdin the prompt ends in
        // rejection.
        Harness.WaitFor(() => Harness.State(audio) == "rejected");
        stop.Cancel();
        Assert.Equal(0, watch.GetAwaiter().GetResult());
    }

    [Fact]
    public void Watch_rejects_a_request_once_the_tray_is_closed()
    {
        var path = Harness.Enrolled();
        var session = Harness.Session(path, "view");
        var config = HostConfig.Load(path);
        var tray = new TrayApp();
        // Disposing before the watch starts leaves a closed tray; with the Off policy the pending
        // request must end rejected.
        tray.Dispose();
        using var stop = new CancellationTokenSource();
        var watch = Task.Run(() => HostWatch.RunAsync(config, new ApiClient(config), AutoAcceptPolicy.Off, tray, false, null, null, stop.Token));
        Harness.WaitFor(() => Harness.State(session) == "rejected");
        stop.Cancel();
        Assert.Equal(0, watch.GetAwaiter().GetResult());
    }
}
