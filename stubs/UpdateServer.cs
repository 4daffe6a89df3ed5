// Stand-in for the maker's update servers (the home LAN server and https://updates.example), which can't be had here.
// It publishes a signed release of a game folder, signed with the stand-in key (standin-key.xml): the archive, the delta and
// resource catalogs made by the launcher's own DeltaUpdater.IndexFiles, the network-identity file and, only when asked, the
// launcher's own manifest; and it serves the web root over HTTP on 127.0.0.1, remembering each path it was asked for.
//   mono UpdateServer.exe <game folder> <web root> <port> <sequence> [<launcher exe> <launcher sequence>]
using System;
using System.Collections.Concurrent; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Net; using System.Security.Cryptography; using System.Threading; using System.Web.Script.Serialization;

sealed class UpdateServer : IDisposable {
    public const string NetworkIdentity="Godtier stand-in home network\n";
    const string Canonical="https://updates.example/assets/godtier/";
    readonly HttpListener listener=new HttpListener(); readonly string webRoot;
    public readonly string Origin;
    public readonly ConcurrentQueue<string> Requests=new ConcurrentQueue<string>();

    public UpdateServer(string webRoot, int port) {
        this.webRoot=Path.GetFullPath(webRoot); Origin="http://127.0.0.1:"+port;
        listener.Prefixes.Add(Origin+"/"); listener.Start(); new Thread(Serve) { IsBackground=true }.Start();
    }

    void Serve() {
        while (listener.IsListening) {
            HttpListenerContext context; try { context=listener.GetContext(); } catch (Exception) { return; }
            string path=context.Request.Url.AbsolutePath, file=Path.GetFullPath(Path.Combine(webRoot,Uri.UnescapeDataString(path).TrimStart('/'))); Requests.Enqueue(path); Console.WriteLine("GET "+path);
            try { using (HttpListenerResponse response=context.Response) {
                if (!file.StartsWith(webRoot+Path.DirectorySeparatorChar) || !File.Exists(file)) { response.StatusCode=404; continue; }
                byte[] body=File.ReadAllBytes(file); response.ContentLength64=body.Length; response.OutputStream.Write(body,0,body.Length);
            } } catch (Exception) {}
        }
    }

    public void Dispose() { listener.Close(); }

    public static string Sign(object release) {
        var serializer=new JavaScriptSerializer(); byte[] payload=System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(release));
        string key; using (StreamReader reader=new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("standin-key.xml"))) key=reader.ReadToEnd();
        using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>"))); return serializer.Serialize(new { payload=Convert.ToBase64String(payload), signature=Convert.ToBase64String(rsa.SignData(payload,"SHA256")) }); }
    }

    static object Describe(string file, string url) { return new { url, sha256=Playtest.HashFile(file), bytes=new FileInfo(file).Length }; }

    // Publishes the game folder as release <sequence> under each channel's manifest (stable, candidate); files under Data/ form the resource catalog.
    public static string Publish(string game, string webRoot, long sequence, params string[] channels) {
        game=Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar); string assets=Path.Combine(webRoot,"assets","godtier"), folder=Path.Combine(assets,"releases",sequence.ToString()), url=Canonical+"releases/"+sequence+"/";
        if (Directory.Exists(folder)) Directory.Delete(folder,true);
        Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(assets,"network-identity"),NetworkIdentity);
        var files=new Dictionary<string,string>(); string archive=Path.Combine(folder,"obtenix.zip"), resources=Path.Combine(folder,"resources");
        using (ZipArchive zip=ZipFile.Open(archive,ZipArchiveMode.Create)) foreach (string file in Directory.GetFiles(game,"*",SearchOption.AllDirectories)) {
            string name=file.Substring(game.Length+1).Replace(Path.DirectorySeparatorChar,'/'); files[name]=Playtest.HashFile(file); zip.CreateEntryFromFile(file,name);
            if (name.StartsWith("Data/")) { Directory.CreateDirectory(Path.GetDirectoryName(Playtest.SafePath(resources,name))); File.Copy(file,Playtest.SafePath(resources,name)); }
        }
        DeltaUpdater.IndexFiles(game,Path.Combine(folder,"delta.json"),false);
        if (Directory.Exists(resources)) { DeltaUpdater.IndexFiles(resources,Path.Combine(folder,"assets.json"),true); Directory.Delete(resources,true); }
        string envelope=Sign(new { sequence, version="0."+sequence, url=url+"obtenix.zip", sha256=Playtest.HashFile(archive), bytes=new FileInfo(archive).Length, files,
            delta=Describe(Path.Combine(folder,"delta.json"),url+"delta.json"), assets=File.Exists(Path.Combine(folder,"assets.json"))?Describe(Path.Combine(folder,"assets.json"),url+"assets.json"):null,
            notes=new { sequence, title="Obtenix playtest 0."+sequence, body="Stand-in release published from "+game+"." } });
        foreach (string channel in channels) File.WriteAllText(Path.Combine(assets,channel+".json"),envelope);
        return envelope;
    }

    public static string PublishLauncher(string launcher, string webRoot, long sequence) {
        string sha=Playtest.HashFile(launcher), folder=Path.Combine(webRoot,"assets","godtier","launchers",sha); Directory.CreateDirectory(folder); File.Copy(launcher,Path.Combine(folder,"launcher.exe"),true);
        string envelope=Sign(new { schema=1, sequence, sha256=sha, bytes=new FileInfo(launcher).Length, url=Canonical+"launchers/"+sha+"/launcher.exe" });
        File.WriteAllText(Path.Combine(webRoot,"assets","godtier","launcher-stable.json"),envelope); return envelope;
    }

    static int Main(string[] args) {
        if (args.Length!=4 && args.Length!=6) { Console.Error.WriteLine("usage: UpdateServer.exe <game folder> <web root> <port> <sequence> [<launcher exe> <launcher sequence>]"); return 2; }
        Publish(args[0],args[1],long.Parse(args[3]),"stable","candidate");
        if (args.Length==6) PublishLauncher(args[4],args[1],long.Parse(args[5]));
        using (UpdateServer server=new UpdateServer(args[1],int.Parse(args[2]))) { Console.WriteLine("Serving release "+args[3]+" of "+args[0]+" at "+server.Origin); Thread.Sleep(Timeout.Infinite); }
        return 0;
    }
}
