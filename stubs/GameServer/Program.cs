// Stand-in for the game's PHP server: not the real server; HTTP on 127.0.0.1 answering Web.cs's one POST endpoint
// (proxy-form requests for http://game-api.example/build02/index.php[?s=session] arrive through HTTP_PROXY) and the
// Apmetrix analytics GETs. Settings: env FS_SERVER_PORT or --port (default 8777).
// Test-only (the client never sends it): POST /fs-test with plain form fields next=timeout|maintenance|false (answer
// the next game request so), advance=SECONDS (move the server clock on), version=X (the version the server reports),
// food=N / ore=N / tutorial=STAGE (set every account's food / ore / tutorial stage, 10 = done; seen at the next login).
// GET /fs-test/analytics lists the query strings of the Apmetrix GETs received, one a line.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

int port = int.TryParse(Environment.GetEnvironmentVariable("FS_SERVER_PORT"), out int envPort) ? envPort : 8777;
int arg = Array.IndexOf(args, "--port");
if (arg >= 0 && arg + 1 < args.Length) port = int.Parse(args[arg + 1]);

var game = new Game(Path.Combine(AppContext.BaseDirectory, "data.json"));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.Run(async ctx =>
{
	HttpRequest req = ctx.Request;
	if (HttpMethods.IsGet(req.Method) && req.Path.StartsWithSegments("/apmetrix"))
	{
		lock (game) game.analytics.Add(req.QueryString.Value);
		await ctx.Response.WriteAsync("OK");
		return;
	}
	if (HttpMethods.IsGet(req.Method) && req.Path == "/fs-test/analytics")
	{
		string received;
		lock (game) received = string.Join("\n", game.analytics);
		await ctx.Response.WriteAsync(received);
		return;
	}
	if (!HttpMethods.IsPost(req.Method))
	{
		ctx.Response.StatusCode = 404;
		return;
	}
	var form = QueryHelpers.ParseQuery(await new StreamReader(req.Body).ReadToEndAsync());
	string reply;
	if (req.Path == "/fs-test")
	{
		lock (game) foreach (var kv in form) game.Test(kv.Key, kv.Value.ToString());
		reply = "ok";
	}
	else
	{
		var fields = new Dictionary<string, string>();
		foreach (var kv in form)
		{
			string value = kv.Value.ToString();
			fields[Decrypt(kv.Key)] = value.Length == 0 ? value : Decrypt(value);
		}
		lock (game)
		{
			try { reply = game.Handle(fields, req.Query["s"].ToString()); }
			catch (Exception e) { Console.Error.WriteLine(e); reply = "{\"result\":false}"; }
		}
		reply = Crypt.SimpleTripleDes(reply);
	}
	await ctx.Response.WriteAsync(reply);
});
app.Start();
Console.WriteLine($"GameServer listening on 127.0.0.1:{port}");
app.WaitForShutdown();

// base64 has no spaces: a '+' the form encoder left unescaped comes back as ' '
static string Decrypt(string text) => Crypt.SimpleTripleDesDecrypt(text.Replace(' ', '+'));
