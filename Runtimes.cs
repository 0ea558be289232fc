/*
 * Installs graphics runtime files into one folder per package under a destination, checking every
 * file against a pinned SHA-256 before it lands. A package either comes from one archive, whose
 * own hash is checked before entries are extracted, or is fetched file by file from a base URL.
 * Install walks the packages in order and builds the missing or mismatched files in a fresh temp
 * folder. Only when all of a package's files match does it copy them into place. Progress goes out
 * through log and done, and any failure throws and stops the remaining packages.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

// The download worker. Every file it fetches is pinned by SHA-256: official upstream
// release assets, and it refuses anything that does not match.
static class Runtimes {
    /// <summary>
    /// Name is the file's name in the package folder, and Source is its path inside the archive or
    /// below Base, defaulting to Name. The hash is upper-cased so it compares directly with the
    /// output of Sha.
    /// </summary>
    sealed class PackageFile { public string Name, Sha, Source; public PackageFile(string n, string h, string src = null)
        { Name = n; Sha = h.ToUpperInvariant(); Source = src ?? n; } }
    /// <summary>
    /// A package is archive-based when Archive is set, with ArchiveSha pinning the archive;
    /// otherwise each file is fetched from Base + "/" + Source.
    /// </summary>
    sealed class Package {
        public string Label, Folder, Archive, ArchiveSha, Base;
        public PackageFile[] Files;
    }

    // Pinned upstream refs: not "latest": upgrading means editing this file.
    const string Dlss = "https://github.com/NVIDIA/DLSS/raw/9981c6350dc58c0ce21f024fd65e31e851c31689";
    const string Fsr  = "https://github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK/raw/7539ae8b6568ad29ed78a753404351daf3b5cca7/Kits/FidelityFX";

    /// <summary>
    /// This order is the install order, and done reports progress as n out of All.Length, which is
    /// four here.
    /// </summary>
    static readonly Package[] All = {
        new Package {
            Label = "Microsoft Direct3D 12 Agility SDK 1.620.2", Folder = "D3D12",
            Archive = "https://api.nuget.org/v3-flatcontainer/microsoft.direct3d.d3d12/1.620.2/microsoft.direct3d.d3d12.1.620.2.nupkg",
            ArchiveSha = "70489669C2BBEAF318B62D72B0AC3E753D521387BFC848C9763791C4E920BFCC",
            Files = new[] { new PackageFile("D3D12Core.dll", "70A6D47D335B4A15180544C01A35B84474522A369DC582D85FE057313A3AEAA0", "build/native/bin/x64/D3D12Core.dll"),
                            new PackageFile("LICENSE.txt", "C30B054818F141F016901BBB6260069BED3BDB0EE30BBAD52F389258EC1A50AF"),
                            new PackageFile("LICENSE-CODE.txt", "903DF5512F7D02609FED0C780A9B704F5A3EEB6E4D84EBE42A29845C81899A3C") } },
        new Package {
            Label = "NVIDIA DLSS 310.9.16", Folder = "dlss", Base = Dlss,
            Files = new[] { new PackageFile("nvngx_dlss.dll", "D00B5B0AB29C3CA101B70C3A5ECB3A01B7EF33766A3383A28A18623083E6123E",
                                  "lib/Windows_x86_64/rel/nvngx_dlss.dll"),
                            new PackageFile("LICENSE.txt", "D4216E39EBEF5F9B50A6712EBB37BEEB5379862A67733A9999C651F21592AAF0") } },
        new Package {
            Label = "NVIDIA Streamline 2.14.16", Folder = "streamline",
            Archive = "https://github.com/NVIDIA-RTX/Streamline/releases/download/v2.14.16/streamline-sdk-v2.14.16.zip",
            ArchiveSha = "32041E51DB0CAB709A271B72A352281B690C2ABBD669A827809401A5DD23956B",
            Files = new[] { new PackageFile("sl.interposer.dll", "B1D7395AEBD7B9722841D64DCF7433680020B6A8E421F851C16D5BA0C2182EDF", "bin/x64/sl.interposer.dll"),
                            new PackageFile("sl.common.dll", "38EEA3B4209AFC455636EA372B5933D65FCC13BECEC6C84D101DCFC4D8648F75", "bin/x64/sl.common.dll"),
                            new PackageFile("sl.dlss_g.dll", "3ED9538DF724993BEA8A050195A6A78B9C8C8A566D5B05ADE477AAB3C390E90F", "bin/x64/sl.dlss_g.dll"),
                            new PackageFile("sl.reflex.dll", "443577E869352436FF7EC8F4D9C90418D3E95368436CE219261E0F4F07A38122", "bin/x64/sl.reflex.dll"),
                            new PackageFile("sl.pcl.dll", "5698C38E722318681F215C9FE68E45B9BEDD51378ACC699D8EEE26E961E57770", "bin/x64/sl.pcl.dll"),
                            new PackageFile("nvngx_dlssg.dll", "8D59D49B36410DD6B62FEF2503A5871D347415BD85D943FA0848563A95DD50C7", "bin/x64/nvngx_dlssg.dll"),
                            new PackageFile("license.txt", "7B6F23E7D6F3AD6292F9308D2B42CDC3D82AE4E9B2ABB55F230279D83BEDD43D"),
                            new PackageFile("3rd-party-licenses.md", "CB251639994465F31D2178C16ACEDF1FF4F9CEF1C370A09782ED36D4C86C1DCA"),
                            new PackageFile("nvngx_dlss.license.txt", "3027F23CA5A46DD9CB8183FBD522983A86F64D7DAAC5982912BF9F214671F294", "bin/x64/nvngx_dlss.license.txt"),
                            new PackageFile("reflex.license.txt", "EBF83C07FB3B2939908C3795D887AFDE3161C89A28BA391724EFC784CE1BDABE", "bin/x64/reflex.license.txt") } },
        new Package {
            Label = "AMD FidelityFX SDK 2.4.0", Folder = "fsr", Base = Fsr,
            Files = new[] { new PackageFile("amd_fidelityfx_loader_dx12.dll", "E2191D3C0828BE45EB8AFFD4E3EC0378F2293ADC345B772A7170EDCF3B021ECB", "signedbin/amd_fidelityfx_loader_dx12.dll"),
                            new PackageFile("amd_fidelityfx_upscaler_dx12.dll", "AAD4FCCCCB29084A655F9A4F9F613BD22C8C03FB4A0F8840148CC6543B4CCACE", "signedbin/amd_fidelityfx_upscaler_dx12.dll"),
                            new PackageFile("amd_fidelityfx_framegeneration_dx12.dll", "E6843252F58B0341A0D80F6A20BC0D840643EE95BC48C22CAC08745344577BB6", "signedbin/amd_fidelityfx_framegeneration_dx12.dll"),
                            new PackageFile("LICENSE.md", "32357259B965D6A8001E9E508BA60EDA6034027C5923A7D226FFBAFF813C2BFB", "docs/license.md") } }
    };

    static string Sha(string path) {
        // A missing file yields a value that matches no pinned hash, so Install treats a missing
        // file exactly like a corrupt one.
        if (!File.Exists(path)) return "";
        using (SHA256 s = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
            return BitConverter.ToString(s.ComputeHash(fs)).Replace("-", "");
    }
    static void Download(string url, string path) {
        if (!url.StartsWith("https://")) throw new Exception("Only https downloads are allowed.");
        using (WebClient c = new WebClient()) {
            c.Headers.Add("User-Agent", "MiLauncherSetup/1.1");
            c.DownloadFile(url, path);
        }
    }
    public static void Install(string dest, Action<string> log, Action<int, int> done) {
        // The OR adds TLS 1.2 and keeps every protocol already enabled; on .NET Framework 4.5 it
        // is not enabled by default.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Counts packages that are finished, whether already verified or freshly installed, so a
        // full run ends with done(All.Length, All.Length).
        int finished = 0;
        foreach (Package r in All) {
            string folder = Path.Combine(dest, r.Folder);
            // Only what is missing or corrupt: re-running never re-downloads a good file
            PackageFile[] need = Array.FindAll(r.Files, f => Sha(Path.Combine(folder, f.Name)) != f.Sha);
            if (need.Length == 0) { log(r.Label + " is already verified."); done(++finished, All.Length); continue; }
            log("Downloading " + r.Label + "...");
            // Each package gets a unique temp folder, so concurrent runs never share staging
            // files. The outer finally deletes it whether the package succeeds or fails.
            string tmp = Path.Combine(Path.GetTempPath(), "mil-runtimes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try {
                ZipArchive zip = null;
                try {
                    if (r.Archive != null) {
                        string part = Path.Combine(tmp, "archive.part");
                        // The archive is downloaded and hashed once per package, even when only
                        // one of its files is needed.
                        Download(r.Archive, part);
                        if (Sha(part) != r.ArchiveSha) throw new Exception(r.Label + ": the download does not match its SHA-256.");
                        zip = ZipFile.OpenRead(part);
                    }
                    foreach (PackageFile f in need) {
                        string tmpFile = Path.Combine(tmp, f.Name);
                        if (zip != null) {
                            ZipArchiveEntry e = zip.GetEntry(f.Source);
                            if (e == null) throw new Exception(r.Label + ": the archive does not contain " + f.Source + ".");
                            // The temp folder is new, so extracting without overwrite cannot clash
                            // with an earlier file.
                            e.ExtractToFile(tmpFile);
                        } else {
                            Download(r.Base + "/" + f.Source, tmpFile);
                        }
                        // Each file is hashed after extraction or download too. The first mismatch
                        // throws before the package folder is touched, leaving the installed files
                        // as they were.
                        if (Sha(tmpFile) != f.Sha) throw new Exception(f.Name + " does not match its SHA-256.");
                    }
                } finally { if (zip != null) zip.Dispose(); }
                // Everything verified: only now touches the real folder
                Directory.CreateDirectory(folder);
                foreach (PackageFile f in need) {
                    string target = Path.Combine(folder, f.Name);
                    // never a shared temp name: two runs cannot trample each other, and
                    // the visible file is replaced only once the verified copy is in place
                    string stage = target + "." + Guid.NewGuid().ToString("N") + ".part";
                    File.Copy(Path.Combine(tmp, f.Name), stage);
                    // File.Replace puts the staged copy over the existing target, and the null
                    // argument keeps no backup; when there is no target yet, Move renames the
                    // staged file into place.
                    if (File.Exists(target)) File.Replace(stage, target, null);
                    else File.Move(stage, target);
                }
                log("Verified " + r.Label + ".");
                // Called only after every needed file of this package is in place, so the count
                // never includes a half-installed package.
                done(++finished, All.Length);
            } finally {
                // Cleanup errors are swallowed so they neither hide the exception that ended the
                // try nor turn a finished package into a failure.
                try { Directory.Delete(tmp, true); } catch { }
            }
        }
    }
}
