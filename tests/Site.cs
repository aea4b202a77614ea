/*
 * Starts the web site through start.sh, waits until the example handler answers, and lets tests
 * post multipart forms to its handlers, getting the JSON answer back as a flat string dictionary.
 * The constructor reserves a port pair, starts the script with PORT set, and polls every 500 ms.
 * It stops waiting with an exception when the script exits or three minutes pass. Dispose closes
 * the client before stopping the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BackEnd.Tests;

// The site as start.sh serves it, once for all tests, on a free loopback port; its whole process tree stops at the end.
public sealed class Site : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries' folder to the first one holding start.sh; test
    /// folders are created under it.
    /// </summary>
    public static readonly string Root = FindRoot();

    private readonly HttpClient client = new HttpClient();

    private readonly Process process;

    public Site()
    {
        int port = FreePort();
        var start = new ProcessStartInfo(Path.Combine(Root, "start.sh"));
        start.Environment["PORT"] = port.ToString();
        process = Process.Start(start);
        client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        var deadline = DateTime.Now.AddMinutes(3);
        while (!Answers())
        {
            // Checking HasExited ends the wait as soon as the script fails, instead of polling
            // until the deadline.
            if (process.HasExited || DateTime.Now > deadline)
            {
                throw new InvalidOperationException("start.sh did not serve the site");
            }

            Thread.Sleep(500);
        }
    }

    // Posts the fields and one file part per content, its file name the file id, and reads the answer's keys and values.
    public Dictionary<string, string> Post(string handler, string[] files, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var field in fields)
        {
            form.Add(new StringContent(field.Value), field.Name);
        }

        for (int i = 0; i < files.Length; i++)
        {
            var part = new ByteArrayContent(Encoding.UTF8.GetBytes(files[i]));
            // With the index as file name, the handler answers each file under keys prefixed by
            // it: the second file, named "1", is answered as "1_RadUAG_success".
            part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = $"\"file{i}\"", FileName = $"\"{i}\"" };
            form.Add(part);
        }

        // The status code is not checked, so a non-JSON error page surfaces as a parse exception
        // here.
        using var answer = JsonDocument.Parse(client.PostAsync(handler, form).Result.Content.ReadAsStringAsync().Result);
        // Non-string values keep their raw JSON text, so a boolean true reads "true". A repeated
        // key makes ToDictionary throw.
        return answer.RootElement.GetProperty("JSONData").EnumerateArray().ToDictionary(
            pair => pair.GetProperty("Key").GetString(),
            pair => pair.GetProperty("Value").ValueKind == JsonValueKind.String ? pair.GetProperty("Value").GetString() : pair.GetProperty("Value").GetRawText());
    }

    public void Dispose()
    {
        client.Dispose();
        process.Kill(true);
    }

    private bool Answers()
    {
        try
        {
            // Any success status counts as served; a refused connection surfaces through Result as
            // an AggregateException and means not yet.
            return client.GetAsync("example/SampleUploadHandler.ashx").Result.IsSuccessStatusCode;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    // start.sh serves fastcgi-mono-server4 on the port after PORT: both must be free.
    private static int FreePort()
    {
        while (true)
        {
            var first = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which is then read from the bound endpoint.
            first.Start();
            int port = ((IPEndPoint)first.LocalEndpoint).Port;
            try
            {
                // If port + 1 is taken, Start throws, and the loop asks the system for another
                // port; for example, 40000 is kept only if 40001 also binds.
                var next = new TcpListener(IPAddress.Loopback, port + 1);
                next.Start();
                next.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
            finally
            {
                // Runs on return too, so the first port is released before start.sh needs it.
                first.Stop();
            }
        }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "start.sh")))
        {
            dir = dir.Parent;
        }

        return dir.FullName;
    }
}
