// 替身：代替厂商的 Web API（客户端 Config.WebApiUrl 指向的登录/计费服务），也代替它背后的短信网关。
// 只含客户端调用的路由：短信验证码、注册/登录/刷新/退出/用户信息/改密/找回密码、在线上报、一项配置、更新文件。
// 用户只存在内存里；每个回答都是 HTTP 200 加客户端 ApiResult 读取的 {code, msg, data}。
// 只按未付费回答：新账号可用，但有效期 EndAt 就是注册时间（不是会员），MaxConcurrent 为 2；这里没有开通会员的途径。
// 启动：dotnet run --project stubs/WebApi -- --urls http://127.0.0.1:7210
//       可选 --update-dir 目录（以 /update/ 提供其中文件）、--allow-remote-localhost true、--token-minutes 分钟（访问令牌有效期，默认 120）
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All));
var app = builder.Build();

bool allowRemoteLocalhost = app.Configuration.GetValue("allow-remote-localhost", false);
var store = new Store(TimeSpan.FromMinutes(app.Configuration.GetValue("token-minutes", 120)));

string? updateDir = app.Configuration["update-dir"];
if (!string.IsNullOrEmpty(updateDir))
{
    // AutoUpdater 读 update/version.json，再按其中 packageUrl 下载更新包
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(updateDir)),
        RequestPath = "/update",
        ServeUnknownFileTypes = true,
    });
    Console.WriteLine($"[更新] /update/ 提供目录 {Path.GetFullPath(updateDir)}");
}

string? Bearer(HttpRequest req)
{
    string auth = req.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
}

app.MapPost("/api/Sms/SendCode", (string? phoneNumber) => store.SendCode(phoneNumber));
app.MapPost("/api/User/Register", (RegisterBody? b) => store.Register(b?.phoneNumber, b?.password, b?.code));
app.MapPost("/api/User/Login", (LoginBody? b) => store.Login(b?.phoneNumber, b?.password, b?.clientType));
app.MapPost("/api/User/RefreshToken", (TokenBody? body) => store.Refresh(body?.RefreshToken));
app.MapPost("/api/User/Logout", (TokenBody? body) => store.Logout(body?.RefreshToken));
app.MapGet("/api/User/Get", (HttpRequest req) => store.GetUser(Bearer(req)));
app.MapPost("/api/User/GetUserStatus", (HttpRequest req) => store.GetUser(Bearer(req)));
app.MapPost("/api/User/ModifyPwd", (ModifyPwdBody? b) => store.ModifyPwd(b?.phoneNumber, b?.password, b?.newpassword));
app.MapPost("/api/User/ForgotPassword", (ForgotPasswordBody? b) => store.ForgotPassword(b?.phoneNumber, b?.newPassword, b?.verificationCode));
app.MapPost("/api/ClientOnline/report", (string? machineCode, string? userName, int? hostCount, int? onlineHostCount) => store.ReportOnline(machineCode, userName, hostCount ?? 0, onlineHostCount ?? 0));
app.MapPost("/api/ClientOnline/offline", (string? machineCode) => store.ReportOffline(machineCode));
app.MapGet("/api/config/allow-remote-localhost", () => new Reply(200, "成功", allowRemoteLocalhost));

app.Run();

/// <summary>{code, msg, data} 信封</summary>
record Reply(int code, string msg, object? data);

record TokenBody(string? RefreshToken);
// 带密码的请求把字段放在 JSON 请求体里
record LoginBody(string? phoneNumber, string? password, string? clientType);
record RegisterBody(string? phoneNumber, string? password, string? code);
record ModifyPwdBody(string? phoneNumber, string? password, string? newpassword);
record ForgotPasswordBody(string? phoneNumber, string? newPassword, string? verificationCode);

/// <summary>客户端 pelsaTia.Client.Models.User 的形状（Pwd 从不返回）</summary>
class User
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";
    public string? Pwd { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreateAt { get; set; }
    public DateTime? LoginAt { get; set; }
    public DateTime EndAt { get; set; }
    public int MaxConcurrent { get; set; }
    public string Remark { get; set; } = "";
}

class Account
{
    public User User = new User();
    public string Password = "";
    public int Session; // 每次登录加一，旧会话的令牌从此回答 4010（已在其他设备登录）
}

record Token(string Phone, int Session, DateTime ExpiresAt);

class Store
{
    private readonly object _lock = new object();
    private readonly TimeSpan _accessLife;
    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, (string Code, DateTime ExpiresAt)> _codes = new();
    private readonly Dictionary<string, Token> _access = new();
    private readonly Dictionary<string, Token> _refresh = new();
    private readonly Dictionary<string, string> _online = new();

    public Store(TimeSpan accessLife) { _accessLife = accessLife; }

    private static Reply Ok(object? data = null, string msg = "成功") => new Reply(200, msg, data);
    private static Reply Bad(string msg) => new Reply(400, msg, null);
    private static bool Blank(params string?[] values) => values.Any(string.IsNullOrWhiteSpace);

    public Reply SendCode(string? phone)
    {
        if (Blank(phone)) return Bad("手机号不能为空");
        string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        lock (_lock) _codes[phone!.Trim()] = (code, DateTime.Now.AddMinutes(5));
        // The code is only printed to this console and never reaches the phone, whereas a real SMS
        // gateway would send it by text message. A tester therefore reads the code here and passes
        // it to Register or ForgotPassword within the five minutes.
        Console.WriteLine($"[短信] {phone!.Trim()} 的验证码：{code}（5 分钟内有效）");
        return Ok(null, "验证码已发送");
    }

    /// <summary>验证码对且未过期时用掉它</summary>
    private bool TakeCode(string phone, string code)
    {
        if (!_codes.TryGetValue(phone, out var c) || c.ExpiresAt < DateTime.Now || c.Code != code.Trim()) return false;
        _codes.Remove(phone);
        return true;
    }

    public Reply Register(string? phone, string? password, string? code)
    {
        if (Blank(phone, password, code)) return Bad("手机号、密码和验证码都不能为空");
        phone = phone!.Trim();
        lock (_lock)
        {
            if (_accounts.ContainsKey(phone)) return Bad("该手机号已注册");
            if (!TakeCode(phone, code!)) return Bad("验证码错误或已过期");
            DateTime now = DateTime.Now;
            var acc = new Account
            {
                Password = password!,
                User = new User { Id = _accounts.Count + 1, UserName = phone, IsActive = true, CreateAt = now, EndAt = now, MaxConcurrent = 2 },
            };
            _accounts[phone] = acc;
            Console.WriteLine($"[注册] {phone}（未付费，最多同时连接 2 台）");
            return SignIn(acc);
        }
    }

    public Reply Login(string? phone, string? password, string? clientType)
    {
        if (Blank(phone, password)) return Bad("手机号和密码不能为空");
        lock (_lock)
        {
            if (!_accounts.TryGetValue(phone!.Trim(), out var acc) || acc.Password != password) return Bad("手机号或密码错误");
            Console.WriteLine($"[登录] {acc.User.UserName}（{clientType}）");
            return SignIn(acc);
        }
    }

    /// <summary>新会话：换掉该用户的令牌，旧令牌从此回答 4010</summary>
    private Reply SignIn(Account acc)
    {
        acc.Session++;
        acc.User.LoginAt = DateTime.Now;
        return Ok(IssueTokens(acc));
    }

    private object IssueTokens(Account acc)
    {
        string accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        string refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _access[accessToken] = new Token(acc.User.UserName, acc.Session, DateTime.Now + _accessLife);
        _refresh[refreshToken] = new Token(acc.User.UserName, acc.Session, DateTime.MaxValue);
        return new { accessToken, refreshToken, isAdmin = false, user = acc.User };
    }

    /// <summary>未知令牌 401，被新登录换掉的 4010，过期的 401；有效时给出账号</summary>
    private Reply? Resolve(Dictionary<string, Token> tokens, string? token, out Account acc)
    {
        acc = null!;
        if (Blank(token) || !tokens.TryGetValue(token!, out var t)) return new Reply(401, "未登录或登录已失效", null);
        acc = _accounts[t.Phone];
        if (t.Session != acc.Session) return new Reply(4010, "账号已在其他设备登录，请重新登录", null);
        if (t.ExpiresAt <= DateTime.Now) return new Reply(401, "登录已过期", null);
        return null;
    }

    public Reply Refresh(string? refreshToken)
    {
        lock (_lock)
        {
            var err = Resolve(_refresh, refreshToken, out var acc);
            if (err != null) return err;
            _refresh.Remove(refreshToken!);
            return Ok(IssueTokens(acc));
        }
    }

    public Reply Logout(string? refreshToken)
    {
        lock (_lock)
        {
            var err = Resolve(_refresh, refreshToken, out var acc);
            if (err != null) return err;
            // 本会话的令牌全部作废（此后为未知令牌）
            foreach (var dict in new[] { _access, _refresh })
                foreach (var key in dict.Where(p => p.Value.Phone == acc.User.UserName && p.Value.Session == acc.Session).Select(p => p.Key).ToList())
                    dict.Remove(key);
            Console.WriteLine($"[退出] {acc.User.UserName}");
            return Ok(null, "已退出登录");
        }
    }

    public Reply GetUser(string? accessToken)
    {
        lock (_lock)
        {
            var err = Resolve(_access, accessToken, out var acc);
            return err ?? Ok(acc.User);
        }
    }

    public Reply ModifyPwd(string? phone, string? password, string? newPassword)
    {
        if (Blank(phone, password, newPassword)) return Bad("手机号、原密码和新密码都不能为空");
        lock (_lock)
        {
            if (!_accounts.TryGetValue(phone!.Trim(), out var acc) || acc.Password != password) return Bad("手机号或原密码错误");
            acc.Password = newPassword!;
            Console.WriteLine($"[改密] {acc.User.UserName}");
            return SignIn(acc);
        }
    }

    public Reply ForgotPassword(string? phone, string? newPassword, string? code)
    {
        if (Blank(phone, newPassword, code)) return Bad("手机号、新密码和验证码都不能为空");
        phone = phone!.Trim();
        lock (_lock)
        {
            if (!_accounts.TryGetValue(phone, out var acc)) return Bad("该手机号未注册");
            if (!TakeCode(phone, code!)) return Bad("验证码错误或已过期");
            acc.Password = newPassword!;
            Console.WriteLine($"[找回密码] {phone}");
            return Ok(null, "密码已重置");
        }
    }

    public Reply ReportOnline(string? machineCode, string? userName, int hostCount, int onlineHostCount)
    {
        if (Blank(machineCode)) return Bad("机器码不能为空");
        string line = $"用户 {userName}，电脑 {onlineHostCount}/{hostCount} 在线，{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        lock (_lock) _online[machineCode!] = line;
        Console.WriteLine($"[在线] {machineCode}：{line}");
        return Ok();
    }

    public Reply ReportOffline(string? machineCode)
    {
        if (Blank(machineCode)) return Bad("机器码不能为空");
        lock (_lock) _online.Remove(machineCode!);
        Console.WriteLine($"[离线] {machineCode}");
        return Ok();
    }
}
