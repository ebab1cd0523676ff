// Stand-in for the account server: serves http://127.0.0.1:5080/, or the port given as the first
// argument, until Ctrl+C.
using BrineVel.Stubs;

using AccountServer server = new(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine($"账号服务替身已启动：{server.BaseAddress}（Ctrl+C 退出）");
await Task.Delay(Timeout.Infinite);
