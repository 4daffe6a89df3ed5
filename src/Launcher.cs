/*
 * Either runs one command-line check or tool mode and exits with a status code, or starts the
 * single windowed launcher. Process-wide path and TLS settings and the update handoff arguments
 * are handled first, so every mode sees the same environment and plain arguments. Tool modes
 * return 0 on success and 1 with the exception message on standard error. When no mode matches the
 * arguments, Main returns 2. The windowed path enables launcher self-update state, claims a
 * per-executable mutex, prepares the stable entry point and identity, then runs LauncherWindow.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO; using System.Text.RegularExpressions; using System.Net; using System.Collections.Generic; using System.Security.Cryptography; using System.Web.Script.Serialization; using System.Threading;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // These switches are set before any path is touched, so deep install trees are not cut off
        // by legacy path limits.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // Applies to every later HttpWebRequest, including manifest and download fetches.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The trailing handoff pair is stripped first so that the exact argument counts checked
        // below still hold for a relaunched child.
        args = LauncherUpdate.ConsumeHandoff(args);
        if (args.Length > 0) {
            try {
                if (args[0]=="--background-test" && (args.Length==2 || args.Length==3)) {
                    Application.EnableVisualStyles();
                    LauncherWindow.VerifyBackground(args[1], (args.Length==3)?args[2]:null); return 0;
                }
                if (args[0]=="--manifest-test" && args.Length==2) {
                    Playtest.ReadManifest(File.ReadAllText(args[1])); Console.WriteLine("SIGNED_RELEASE "+Build.Sequence+" "+Build.Hash); return 0;
                }
                // Clears the manifest's asset catalog before ReadCatalog, the opposite of the
                // asset-catalog mode, which demands one.
                if (args[0]=="--catalog-test" && args.Length==3) { var m=Playtest.ReadManifest(File.ReadAllText(args[1])); m.assets=null; DeltaUpdater.ReadCatalog(args[2], m); Console.WriteLine("VERIFIED_CATALOG "+Build.Sequence); return 0; }
                if (args[0]=="--asset-catalog-test" && args.Length==3) { var m=Playtest.ReadManifest(File.ReadAllText(args[1])); if (m.assets==null) throw new Exception("Missing resource catalog."); DeltaUpdater.ReadCatalog(args[2], m); return 0; }
                if (args[0]=="--launcher-manifest-test" && args.Length==2) { LauncherUpdate.Parse(File.ReadAllText(args[1])); return 0; }
                if (args[0]=="--sequence-test" && args.Length==3) { Playtest.ReadManifest(File.ReadAllText(args[1])); Playtest.CheckSequence(args[2]); return 0; }
                if (args[0]=="--self-test" && args.Length==4) { Playtest.ReadManifest(File.ReadAllText(args[1])); Playtest.Install(args[2],args[3]); Console.WriteLine("Verified archive extraction and every installed file."); return 0; }
                if (args[0]=="--verify-install" && args.Length==3) { Playtest.ReadManifest(File.ReadAllText(args[1])); Playtest.Verify(args[2]); return 0; }
                if (args[0]=="--network-test") { Playtest.DetectNetwork(); Console.WriteLine(Playtest.OnHomeNetwork?"HOME_NETWORK":"PUBLIC_HTTPS"); return 0; }
                // An optional --candidate argument switches to the candidate manifest before
                // network detection and lookup.
                if (args[0]=="--latest-test") { if (args.Length==2 && args[1]=="--candidate") Playtest.ManifestPath="/assets/godtier/candidate.json"; Playtest.DetectNetwork(); Playtest.Latest(); Console.WriteLine("LATEST "+Build.Sequence+" "+Build.Hash); return 0; }
                if (args[0]=="--download-test") { if (args.Length==3 && args[2]=="--candidate") Playtest.ManifestPath="/assets/godtier/candidate.json"; Playtest.Prepare(delegate(string text,int percent){ Console.WriteLine(percent+"% "+text);},(args.Length>=2)?args[1]:null,CancellationToken.None); return 0; }
                if (args[0]=="--index-files" && args.Length==3) { DeltaUpdater.IndexFiles(args[1],args[2],false); return 0; }
                // Forces the public HTTPS route and the candidate manifest, with no network
                // detection.
                if (args[0]=="--public-install-test" && args.Length==2) { Playtest.OnHomeNetwork=false; Playtest.ManifestPath="/assets/godtier/candidate.json"; Playtest.Latest(); Playtest.PrepareRelease(delegate(string status,int percent){Console.WriteLine(percent+"% "+status);},args[1],CancellationToken.None,null); return 0; }
                if (args[0]=="--index-assets" && args.Length==3) { DeltaUpdater.IndexFiles(args[1],args[2],true); return 0; }
                return 2;
            } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        // Enabled lets LauncherUpdate.Cleanup act, and the saved arguments are forwarded when an
        // updated launcher is started.
        LauncherUpdate.Enabled=true; LauncherUpdate.Arguments=args; bool created;
        // The mutex name comes from Playtest.HashFile on the running executable, so only one
        // window runs per launcher binary within the session.
        using (Mutex m=new Mutex(true,@"Local\GodtierPlaytestLauncher-"+Playtest.HashFile(Process.GetCurrentProcess().MainModule.FileName),out created)) {
            // A second copy exits at once, but if it was started as a handoff it still writes its
            // ready file, so the waiting parent is not left polling.
            if (!created) { LauncherUpdate.SignalReady(true); return 0; }
            LauncherUpdate.InitializeEntryPoint(); LauncherIdentity.InitializeProcess();
            Application.EnableVisualStyles(); Application.Run(new LauncherWindow(true)); return 0;
        }
    }
}
