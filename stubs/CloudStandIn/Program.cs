// 云端替身（stand-in）：代替蓝瑞云，在 127.0.0.1 上回答程序的登录、账号资料、微信绑定、我的设备和云同步请求，并转发远程设备命令。
// 用法：dotnet run --project stubs/CloudStandIn -- <端口>，再把 Data\lanritia_auth_config.json 的 apiBaseUrl 指向 http://127.0.0.1:<端口>。
// 数据只在内存里；不发邮件，验证码打印在控制台。
using CloudStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var app = CloudServer.Create(port, Console.Out);
app.Run();
