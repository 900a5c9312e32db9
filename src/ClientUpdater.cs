/*
 * Downloads and stages a client update. Fetch reads a URL's response into memory and stops at
 * 20,000,000 bytes. Prepare checks the package's SHA-256 against the expected hex digest and
 * extracts exactly five allowed files from the package's RalteNex/ folder into a staging
 * directory. It then confirms the target directory is writable and writes a PowerShell script that
 * swaps in the staged files after the given process exits. Prepare only writes that script and
 * returns its path; it does not run it.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Net; using System.Security.Cryptography; using System.Text;
internal static class ClientUpdater {
    internal const string Version = "1.4.5";
    internal static byte[] Fetch(string url) {
        var request=WebRequest.Create(url); request.Timeout=30000;
        // The limit is checked before each write, so if 19,999,990 bytes are already buffered, a
        // further 16-byte chunk throws instead of being written.
        using(var response=request.GetResponse()) using(var stream=response.GetResponseStream()) using(var output=new MemoryStream()){ var buffer=new byte[16384]; int n; while((n=stream.Read(buffer,0,buffer.Length))>0){ if(output.Length+n>20000000L) throw new InvalidDataException("Update exceeds size limit"); output.Write(buffer,0,n); } return output.ToArray(); }
    }
    internal static string Prepare(byte[] package, string expected, string targetRoot, string stagingRoot, int pid) {
        // Produces 64 lowercase hex characters, and the comparison below ignores case.
        string actual; using(var sha=SHA256.Create()) actual=BitConverter.ToString(sha.ComputeHash(package)).Replace("-","").ToLowerInvariant();
        if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update checksum mismatch");
        string[] allowed={"RalteNex.exe","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","README.txt"};
        var seen=new HashSet<string>(StringComparer.Ordinal); Directory.CreateDirectory(stagingRoot);
        using(var archive=new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read)) foreach(var entry in archive.Entries) {
            // Stripping the prefix and rebuilding it rejects entries outside that folder, such as
            // x/RalteNex/README.txt, and nested ones. The check also rejects names not on the
            // list, repeated names and oversized declared sizes.
            var name=entry.FullName.Replace("RalteNex/",""); if(entry.FullName!=("RalteNex/"+name)||Array.IndexOf(allowed,name)<0||!seen.Add(name)||entry.Length>20000000L) throw new InvalidDataException("Unexpected update file");
            // CreateNew throws if the staging directory already holds this file.
            using(var input=entry.Open())using(var output=new FileStream(Path.Combine(stagingRoot,name),FileMode.CreateNew)) input.CopyTo(output);
        }
        // Every seen name is unique and allowed, so equal counts mean all five files arrived.
        if(seen.Count!=allowed.Length) throw new InvalidDataException("Incomplete update");
        // Probes write access to the target before any script is written.
        using(new FileStream(Path.Combine(targetRoot,".tea-update-write-test"),FileMode.Create,FileAccess.Write,FileShare.None)){}
        File.Delete(Path.Combine(targetRoot,".tea-update-write-test"));
        // Base64 lets paths containing quotes sit inside the script's single-quoted literals.
        string rootB64=Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(targetRoot)));
        string stageB64=Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(stagingRoot)));
        // A file is added to the replaced list before its copy, so a copy that fails partway is
        // restored too. On any error the script logs to update-error.txt and relaunches the client
        // anyway.
        string script=@"
$ErrorActionPreference='Stop'
$teaRoot=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__ROOT__'))
$teaStage=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__STAGE__'))
$teaFiles=@('RalteNex.exe','Microsoft.Web.WebView2.Core.dll','Microsoft.Web.WebView2.WinForms.dll','WebView2Loader.dll','README.txt')
$teaBackups=@()
$teaReplaced=@()
try {
    Wait-Process -Id __PID__ -Timeout 60 -ErrorAction SilentlyContinue
    if(Get-Process -Id __PID__ -ErrorAction SilentlyContinue){throw 'Client still running'}
    foreach($teaFile in $teaFiles){
        $teaDestination=Join-Path $teaRoot $teaFile
        if(Test-Path -LiteralPath $teaDestination){Copy-Item -LiteralPath $teaDestination -Destination ($teaDestination+'.previous') -Force;$teaBackups+=$teaFile}
    }
    foreach($teaFile in $teaFiles){
        $teaDestination=Join-Path $teaRoot $teaFile
        $teaReplaced+=$teaFile
        Copy-Item -LiteralPath (Join-Path $teaStage $teaFile) -Destination $teaDestination -Force
    }
    [Diagnostics.Process]::Start((Join-Path $teaRoot 'RalteNex.exe')) | Out-Null
} catch {
    foreach($teaFile in $teaReplaced){
        $teaDestination=Join-Path $teaRoot $teaFile
        if($teaBackups -contains $teaFile){Copy-Item -LiteralPath ($teaDestination+'.previous') -Destination $teaDestination -Force}
    }
    $_ | Out-File -LiteralPath (Join-Path $teaStage 'update-error.txt')
    [Diagnostics.Process]::Start((Join-Path $teaRoot 'RalteNex.exe')) | Out-Null
}
".Replace("__ROOT__",rootB64).Replace("__STAGE__",stageB64).Replace("__PID__",pid.ToString());
        string scriptPath=Path.Combine(stagingRoot,"apply-update.ps1"); File.WriteAllText(scriptPath,script,Encoding.UTF8); return scriptPath;
    }
}
