// Starts the site the way the README's start command does, on a free loopback port, serving a copy
// of src/ whose storage folder is the tests' own, and drives it over HTTP like a browser.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Site : IDisposable
{
    public static readonly string StorageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        ConfigurationManager.AppSettings["BlobStorageFolder"]);
    private readonly string folder = Path.Combine(Path.GetTempPath(), "lifetracks-" + Guid.NewGuid().ToString("N"));
    private readonly Process process;
    public readonly Uri Root;

    public Site()
    {
        string repository = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "start.sh"))) repository = Path.GetDirectoryName(repository.TrimEnd('/'));
        string source = Path.Combine(repository, "src");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .Where(file => !file.Contains("/obj/") && !file.Contains("/App_Data/")))
        {
            string copy = folder + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        XDocument config = XDocument.Load(Path.Combine(folder, "Web.config"));
        config.Descendants("add").Single(add => (string)add.Attribute("key") == "BlobStorageFolder").SetAttributeValue("value", StorageFolder);
        config.Save(Path.Combine(folder, "Web.config"));

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Root = new Uri("http://127.0.0.1:" + port + "/");
        ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"exec ./start.sh >" + folder + "/site.log 2>&1\"")
        {
            WorkingDirectory = repository,
            UseShellExecute = false
        };
        start.EnvironmentVariables["PORT"] = port.ToString();
        start.EnvironmentVariables["SITE"] = folder;
        process = Process.Start(start);
        for (DateTime until = DateTime.Now.AddMinutes(3); ; Thread.Sleep(500))
        {
            try
            {
                new Browser(this, null).Get("Default.aspx");
                return;
            }
            catch (Exception) when (DateTime.Now < until && !process.HasExited)
            {
            }
        }
    }

    public void Dispose()
    {
        Process.Start("kill", "-TERM " + process.Id).WaitForExit();
        process.WaitForExit(20000);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// A user id of this run, so that runs sharing the storage folder do not meet.
    /// </summary>
    public static string NewUserId(string name)
    {
        return name + Guid.NewGuid().ToString("N").Substring(0, 10);
    }
}

/// <summary>
/// One browser: its cookies, the page it shows and the URL that page came from.
/// </summary>
public sealed class Browser
{
    private readonly HttpClient client;
    private readonly Uri root;
    public string Html;
    public Uri Url;

    public Browser(Site site, string userId)
    {
        CookieContainer cookies = new CookieContainer();
        if (userId != null) cookies.Add(site.Root, new Cookie("webauthtoken", userId));
        client = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
        root = site.Root;
    }

    public string Get(string path)
    {
        return Show(client.GetAsync(new Uri(root, path)).Result);
    }

    /// <summary>
    /// Posts the page's form as a browser would: its hidden and text fields, the fields given
    /// (name, value, name, value...) and the button, when one is named.
    /// </summary>
    public string Post(string button, params string[] fields)
    {
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(Html, "<input ([^>]*)>"))
        {
            string type = Attribute(input.Value, "type");
            if (type == "hidden" || type == "text") form[Attribute(input.Value, "name")] = Attribute(input.Value, "value") ?? "";
        }
        foreach (Match area in Regex.Matches(Html, "<textarea name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            form[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\n'));
        for (int i = 0; i < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
        if (button != null) form[button] = Attribute(Regex.Match(Html, "<input [^>]*name=\"" + Regex.Escape(button) + "\"[^>]*>").Value, "value");
        string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value);
        return Show(client.PostAsync(new Uri(Url, action), new FormUrlEncodedContent(form)).Result);
    }

    /// <summary>
    /// The value of each option of a list box, in its order.
    /// </summary>
    public List<string> Options(string listBox)
    {
        string select = Regex.Match(Html, "<select name=\"" + Regex.Escape(listBox) + "\".*?</select>", RegexOptions.Singleline).Value;
        return Regex.Matches(select, "value=\"([^\"]*)\"").Cast<Match>().Select(option => WebUtility.HtmlDecode(option.Groups[1].Value)).ToList();
    }

    private string Show(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Url = response.RequestMessage.RequestUri;
        return Html = response.Content.ReadAsStringAsync().Result;
    }

    private static string Attribute(string tag, string name)
    {
        Match value = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"");
        return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
    }
}
