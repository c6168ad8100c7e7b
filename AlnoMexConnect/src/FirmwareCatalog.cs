/*
 * Downloads firmware packages for a fixed set of product IDs and checks them structurally and by
 * hash before handing them on. FirmwareProfiles holds the per-PID file name, SHA-256, target
 * version, minimum installed version and exact size. DownloadModel first checks the installed
 * version, then fetches the named file through Fetch, validates it with FirmwareProfiles.Validate
 * and stores it in a folder named after the hash. LookupVersion reports the version offered for a
 * PID, preferring the JSON feed and falling back to a legacy file whose name carries its own hash.
 * Packages start with a 64-byte header followed by count 64-byte component descriptors and then
 * component data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
/// <summary>
/// Fixed allow list: only PIDs present in All can be validated, read from disk by Image, or
/// downloaded by DownloadModel.
/// </summary>
static class FirmwareProfiles
{
    internal sealed class Profile
    {
        /// <summary>
        /// Size is the exact byte length a package must have; Validate and Image reject any other
        /// length.
        /// </summary>
        internal int Pid, Size;
        /// <summary>
        /// Hash is lowercase hex SHA-256 in the same format FirmwareCatalog.Hash produces, and
        /// Version and Minimum are dotted four-part strings parsed with System.Version.
        /// </summary>
        internal string Name, Hash, Version, Minimum;
    }
    internal static readonly Profile[] All = new Profile[]
    {
        new Profile{ Pid=0x02d1, Name="ARGO_045E_02D1_v_2_3_2381_0_h_njplsAihad0kqfLk9q_vSJtnqLsqbKn1rNx30aQmaVA=.bin",
            Hash="9e3a65b008a169dd24a9f2e4f6afef489b67a8bb2a6ca9f5acdc77d1a4266950", Version="2.3.2381.0",
            Minimum="0.0.0.0", Size=215605 },
        new Profile{ Pid=0x02dd, Name="LANG_045E_02DD_v_2_3_2385_0_h_taeCR9kp2JGnlKr6xXZQTvPIWHhio-yrYAhHlduoyX8=.bin",
            Hash="b5a78247d929d891a794aafac576504ef3c8587862a3ecab60084795dba8c97f", Version="2.3.2385.0",
            Minimum="2.0.0.0", Size=549248 },
        new Profile{ Pid=0x02e3, Name="TROY_045E_02E3_v_2_3_2388_0_h_nnMhxNoFdYEs9hOvIBHaH-gktO1QpcYta1e2GdxenIk=.bin",
            Hash="9e7321c4da0575812cf613af2011da1fe824b4ed50a5c62d6b57b619dc5e9c89", Version="2.3.2388.0",
            Minimum="2.0.0.0", Size=557440 },
        new Profile{ Pid=0x02ea, Name="CRET_045E_02EA_v_5_23_6_0_h_AZDo_HtQUW8EyQpUwUP66UomNyKFDktVpGrJvaXjcR0=.bin",
            Hash="0190e8fc7b50516f04c90a54c143fae94a263722850e4b55a46ac9bda5e3711d", Version="5.23.6.0",
            Minimum="3.1.1221.0", Size=1171712 },
        new Profile{ Pid=0x0b00, Name="DELP_045E_0B00_v_5_23_6_0_h_JxWi1z5Qk2QjWtZUAC3puP7TebjR789X3GyCFqNKjtg=.bin",
            Hash="2715a2d73e509364235ad654002de9b8fed379b8d1efcf57dc6c8216a34a8ed8", Version="5.23.6.0",
            Minimum="5.21.3242.0", Size=1171712 },
        new Profile{ Pid=0x0b12, Name="MERL_045E_0B12_v_5_23_6_0_h_jC-y7nRWRtQCHQCyi2rv6xtQpgikM6JG0r6lYE3A5pM=.bin",
            Hash="8c2fb2ee745646d4021d00b28b6aefeb1b50a608a433a246d2bea5604dc0e693", Version="5.23.6.0",
            Minimum="5.9.2709.0", Size=1171712 },
        new Profile{ Pid=0x0b0a, Name="ZEPH_045E_0B0A_v_5_23_6_0_h_ZnK0Nu-AtZj861ppDU3Y-PQliz8HAAyzx9hGlTiiiP4=.bin",
            Hash="6672b436ef80b598fceb5a690d4dd8f8f4258b3f07000cb3c7d8469538a288fe", Version="5.23.6.0",
            Minimum="5.21.3242.0", Size=1687872 }
    };
    /// <summary>
    /// Returns null for a PID not in All, so callers must handle null; CheckCurrent and Image throw
    /// on it.
    /// </summary>
    internal static Profile Find(int pid) { return All.FirstOrDefault(p => p.Pid == pid); }
    internal static void CheckCurrent(Profile profile, string installed)
    {
        Version v;
        if (profile == null || !Version.TryParse(installed, out v) || v == new Version(0, 0, 0, 0) ||
            v < new Version(profile.Minimum) || v >= new Version(profile.Version))
        {
            throw new InvalidDataException("La version instalada debe ser inferior a " +
                (profile == null ? "la referencia" : profile.Version) + " y cumplir la version minima " +
                (profile == null ? "del modelo" : profile.Minimum) + ".");
        }
    }
    /// <summary>
    /// Header layout read here: bytes 0-3 hold the ASCII magic, 4 a UInt32 format value of 1, 8 and
    /// 10 UInt16 vendor and product IDs, 12 four UInt16 version parts, and 28 the UInt32 component
    /// count. Returns one anonymous object per component.
    /// </summary>
    internal static object Validate(byte[] bytes, int pid, string expectedVersion)
    {
        var profile = Find(pid);
        // The exact profile size is checked first, so the 64-byte and 8 MiB bounds only matter if
        // a profile size were set outside them.
        if (profile == null || expectedVersion != profile.Version || bytes.Length != profile.Size ||
            bytes.Length < 64 || bytes.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Paquete fuera de los perfiles de prueba.");
        if (Encoding.ASCII.GetString(bytes, 0, 4) != "rdhm" || BitConverter.ToUInt32(bytes, 4) != 1 ||
            BitConverter.ToUInt16(bytes, 8) != 0x045e || BitConverter.ToUInt16(bytes, 10) != pid ||
            FirmwareCatalog.VersionAt(bytes, 12) != profile.Version)
            throw new InvalidDataException("El paquete no corresponde al modelo y version seleccionados.");
        uint count = BitConverter.ToUInt32(bytes, 28);
        // The 64L keeps the table-size product in long arithmetic so a huge count cannot overflow
        // before the comparison.
        if (count < 1 || count > 10 || bytes.Length < 64 + count * 64L) throw new InvalidDataException("Tabla de componentes incompleta.");
        var ids = new HashSet<uint>();
        var ranges = new List<Tuple<uint, uint>>();
        var parts = new List<object>();
        // end starts after the descriptor table and gains each component size. Components must not
        // overlap and must lie between the table end and the file end, so requiring end == length
        // means together they cover that data region exactly, with no gaps.
        long end = 64 + count * 64L;
        for (int i = 0; i < count; i++)
        {
            // Descriptor i sits at 64 + i*64, with id at +0, flags at +4, offset at +8, size at
            // +12 and version at +24.
            int d = 64 + i * 64;
            uint id = BitConverter.ToUInt32(bytes, d), flags = BitConverter.ToUInt32(bytes, d + 4);
            uint offset = BitConverter.ToUInt32(bytes, d + 8), size = BitConverter.ToUInt32(bytes, d + 12);
            // Offset plus size is summed as ulong so a value near uint.MaxValue cannot wrap;
            // offset 0xFFFFFF00 with size 0x200 would wrap to 0x100 in uint arithmetic but is
            // rejected here.
            if (!ids.Add(id) || id < 1 || id > 7 || (flags & ~1u) != 0 || size == 0 ||
                offset < 64 + count * 64U || (ulong)offset + size > (ulong)bytes.LongLength)
                throw new InvalidDataException("Componente fuera del paquete.");
            // Component id 1 is accepted only with flag bit 0 set and only for PIDs 0x02dd and
            // 0x02e3.
            if (id == 1 && (flags != 1 || (pid != 0x02dd && pid != 0x02e3)))
                throw new InvalidDataException("Bootloader sin exclusion critica.");
            // This is the half-open interval test: [a,b) and [c,d) intersect when a < d and c < b.
            if (ranges.Any(r => offset < r.Item2 && r.Item1 < (ulong)offset + size)) throw new InvalidDataException("Componentes superpuestos.");
            // offset + size fits in uint at this point because it was already checked against the
            // file length.
            ranges.Add(Tuple.Create(offset, offset + size));
            end += size;
            parts.Add(new { Pid = id, Mandatory = (flags & 1) != 0, Size = size, Version = FirmwareCatalog.VersionAt(bytes, d + 24) });
        }
        // The whole-file hash is compared only after the structure checks pass, so a malformed
        // file fails with a more specific message.
        if (end != bytes.Length || FirmwareCatalog.Hash(bytes) != profile.Hash)
            throw new InvalidDataException("La huella del paquete no coincide con la referencia oficial revisada.");
        return parts;
    }
    /// <summary>
    /// Reads a local image of exactly the profile size and validates it against the profile's own
    /// version; the loop is needed because Stream.Read may return fewer bytes than requested.
    /// </summary>
    internal static byte[] Image(string path, int pid)
    {
        var profile = Find(pid);
        if (profile == null) throw new InvalidDataException("PID fuera de los perfiles de prueba.");
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (input.Length != profile.Size) throw new InvalidDataException("Longitud de imagen incorrecta.");
            var bytes = new byte[profile.Size]; int offset = 0, read;
            while (offset < bytes.Length && (read = input.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
            if (offset != bytes.Length) throw new InvalidDataException("Lectura de imagen incompleta.");
            Validate(bytes, pid, profile.Version);
            return bytes;
        }
    }
}
/// <summary>
/// Result of DownloadModel; Parts holds the list returned by FirmwareProfiles.Validate.
/// </summary>
sealed class FirmwarePackage
{
    internal string Path, Hash, Version, Model, Current, Fingerprint, Serial;
    internal int ProductId;
    internal object Parts;
}
static class FirmwareCatalog
{
    /// <summary>
    /// The only URL Fetch accepts outside CdnHost, matched by exact AbsoluteUri rather than by
    /// host.
    /// </summary>
    internal const string FeedUrl = "https://aka.ms/xboxaccessoriesfwcdnpcga";
    static readonly string CdnHost = "xbaccessories-bhf7bsbfgxdpbrg4.b02.azurefd.net";
    static JavaScriptSerializer Json()
    {
        // The 2 MiB JSON limit matches the byte limit LookupVersion passes to Fetch for the feed.
        return new JavaScriptSerializer { MaxJsonLength = 2097152 };
    }
    internal static string CatalogVersion(object source, int pid)
    {
        // f:[] means there is no downloadable package for the product.
        var catalog = source as Dictionary<string, object>;
        if (catalog == null || !catalog.ContainsKey("d")) throw new InvalidDataException("Catalogo de firmware no valido.");
        // X4 gives four uppercase hex digits, so 0x2ea becomes "045E_02EA"; the id comparison
        // below ignores case.
        string target = "045E_" + pid.ToString("X4");
        foreach (Dictionary<string, object> product in (IEnumerable)catalog["d"])
        {
            // The first matching product decides the result; any later product with the same id is
            // never examined.
            if (!string.Equals(Convert.ToString(product["id"]), target, StringComparison.OrdinalIgnoreCase)) continue;
            string found = null;
            foreach (Dictionary<string, object> file in (IEnumerable)product["f"])
            {
                var m = Regex.Match(Convert.ToString(file["p"]),
                    "^[A-Z0-9]+_" + target + @"_v_(\d+_\d+_\d+_\d+)_h_[A-Za-z0-9_=-]+\.bin$");
                if (!m.Success) throw new InvalidDataException("El paquete del catalogo no coincide con el PID.");
                string version = m.Groups[1].Value.Replace('_', '.');
                Version parsed;
                if (!Version.TryParse(version, out parsed) || found != null)
                    throw new InvalidDataException("Seleccion de firmware ambigua.");
                found = version;
            }
            return found;
        }
        return null;
    }
    /// <summary>
    /// Refuses PIDs for which XboxCatalog.FirmwareQueryUsb returns false, before any network
    /// request.
    /// </summary>
    internal static string LookupVersion(int pid)
    {
        if (!XboxCatalog.FirmwareQueryUsb(pid)) throw new InvalidDataException("Modelo fuera de esta consulta.");
        // The OR adds TLS 1.2 to whatever protocols are already enabled without removing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        string cdn = CatalogVersion(Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Fetch(
            new Uri(FeedUrl), 2 * 1024 * 1024))), pid);
        // A version from the feed takes precedence; the legacy file is downloaded only when the
        // feed lists nothing for this PID.
        if (cdn != null) return cdn;
        string name = LegacyPackageName(pid);
        if (name == null) return null; // the server has no downloadable package for this product
        byte[] bytes = Fetch(new Uri("https://" + CdnHost + "/accessories/FW/" + Uri.EscapeDataString(name)),
            8 * 1024 * 1024);
        return LegacyMetadata(bytes, pid, name);
    }
    /// <summary>
    /// Covers three PIDs only, with names identical to the matching FirmwareProfiles entries.
    /// </summary>
    internal static string LegacyPackageName(int pid)
    {
        switch (pid)
        {
            case 0x02d1: return "ARGO_045E_02D1_v_2_3_2381_0_h_njplsAihad0kqfLk9q_vSJtnqLsqbKn1rNx30aQmaVA=.bin";
            case 0x02dd: return "LANG_045E_02DD_v_2_3_2385_0_h_taeCR9kp2JGnlKr6xXZQTvPIWHhio-yrYAhHlduoyX8=.bin";
            case 0x02e3: return "TROY_045E_02E3_v_2_3_2388_0_h_nnMhxNoFdYEs9hOvIBHaH-gktO1QpcYta1e2GdxenIk=.bin";
            default: return null;
        }
    }
    /// <summary>
    /// The file name must be exactly the one expected for the PID. Its version and hash segments
    /// are parsed out, the header is checked, and then the SHA-256 of the bytes must equal the hash
    /// segment.
    /// </summary>
    internal static string LegacyMetadata(byte[] bytes, int pid, string name)
    {
        if (name == null || name != LegacyPackageName(pid)) throw new InvalidDataException("Referencia legacy no admitida.");
        var match = Regex.Match(name, "^[A-Z]+_045E_" + pid.ToString("X4") + @"_v_(\d+_\d+_\d+_\d+)_h_([A-Za-z0-9_=-]+)\.bin$");
        if (!match.Success || bytes.Length < 64 || bytes.Length > 8 * 1024 * 1024 ||
            Encoding.ASCII.GetString(bytes, 0, 4) != "rdhm" || BitConverter.ToUInt32(bytes, 4) != 1 ||
            BitConverter.ToUInt16(bytes, 8) != 0x045e || BitConverter.ToUInt16(bytes, 10) != pid)
            throw new InvalidDataException("Paquete legacy de otro modelo o formato.");
        // Replacing '+' and '/' turns standard Base64 into the URL-safe alphabet used in the name;
        // '=' padding is kept, which matches the regex character class.
        using (SHA256 sha = SHA256.Create())
            if (Convert.ToBase64String(sha.ComputeHash(bytes)).Replace('+', '-').Replace('/', '_') != match.Groups[2].Value)
                throw new InvalidDataException("Hash del paquete legacy incorrecto.");
        string version = match.Groups[1].Value.Replace('_', '.');
        // The filename version is covered by the preceding file hash.
        if (VersionAt(bytes, 12) != version) throw new InvalidDataException("Version legacy no coincide.");
        return version;
    }
    /// <summary>
    /// Follows redirects by hand for at most five requests, and rechecks every URL, including
    /// redirect targets, at the top of the loop before connecting.
    /// </summary>
    internal static byte[] Fetch(Uri url, int limit)
    {
        for (int redirect = 0; redirect < 5; redirect++)
        {
            bool rootFeed = url.AbsoluteUri == FeedUrl;
            // IsDefaultPort with the https scheme means port 443; any user info in the URL is
            // rejected.
            if (url.Scheme != "https" || !url.IsDefaultPort || url.UserInfo != "" || (!rootFeed && url.Host != CdnHost))
                throw new InvalidDataException("Servidor de firmware inesperado.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // HttpWebRequest raises WebException from GetResponse for 4xx and 5xx statuses, so
                // only 2xx and 3xx codes are seen here.
                int code = (int)response.StatusCode;
                if (code >= 300 && code < 400)
                {
                    string location = response.Headers["Location"];
                    if (string.IsNullOrEmpty(location)) throw new InvalidDataException("Redireccion incompleta.");
                    // Resolving against the current URL handles relative Location values; the
                    // result is validated on the next iteration.
                    url = new Uri(url, location);
                    continue;
                }
                // ContentLength is -1 when the server omits it, which passes this check; the loop
                // below enforces the limit while reading.
                if (code != 200 || response.ContentLength > limit) throw new InvalidDataException("Descarga no valida.");
                using (Stream input = response.GetResponseStream()) using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[32768]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + read > limit) throw new InvalidDataException("Paquete demasiado grande.");
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }
        throw new InvalidDataException("Demasiadas redirecciones.");
    }
    /// <summary>
    /// Produces lowercase hex without dashes, the format stored in Profile.Hash.
    /// </summary>
    internal static string Hash(byte[] bytes)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    internal static string VersionAt(byte[] bytes, int offset)
    {
        return string.Join(".", Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt16(bytes, offset + i * 2).ToString()).ToArray());
    }
    /// <summary>
    /// Uses the same header and table layout as FirmwareProfiles.Validate but checks no size or
    /// hash. It requires zero flags, rejects component 1, checks the UInt32 at descriptor +16 and
    /// requires the component ids to be exactly 2, 3 and 4.
    /// </summary>
    internal static object Validate(byte[] bytes, int pid, string expectedVersion)
    {
        if (bytes.Length < 64 || Encoding.ASCII.GetString(bytes, 0, 4) != "rdhm" || BitConverter.ToUInt32(bytes, 4) != 1 ||
            BitConverter.ToUInt16(bytes, 8) != 0x045e || BitConverter.ToUInt16(bytes, 10) != pid)
            throw new InvalidDataException("El paquete no corresponde al mando.");
        if (VersionAt(bytes, 12) != expectedVersion) throw new InvalidDataException("La version del paquete no coincide.");
        uint count = BitConverter.ToUInt32(bytes, 28);
        if (count == 0 || count > 10 || bytes.Length < 64 + count * 64L) throw new InvalidDataException("Tabla de firmware no valida.");
        var ranges = new List<Tuple<uint, uint>>();
        var ids = new HashSet<uint>();
        var parts = new List<object>();
        long end = 64 + count * 64L;
        for (int i = 0; i < count; i++)
        {
            int d = 64 + i * 64;
            uint id = BitConverter.ToUInt32(bytes, d), flags = BitConverter.ToUInt32(bytes, d + 4),
                 offset = BitConverter.ToUInt32(bytes, d + 8), size = BitConverter.ToUInt32(bytes, d + 12),
                 magic = BitConverter.ToUInt32(bytes, d + 16);
            // The value at +16 plus size must stay within uint range; the sum is done as ulong so
            // the check itself cannot wrap.
            if (!ids.Add(id) || id < 1 || id > 4 || flags != 0 || size == 0 || offset < 64 + count * 64U ||
                (ulong)offset + size > (ulong)bytes.LongLength || (ulong)magic + size > uint.MaxValue)
                throw new InvalidDataException("Componente de firmware no admitido.");
            if (id == 1) throw new InvalidDataException("Esta prueba no admite paquetes con bootloader.");
            if (ranges.Any(r => offset < r.Item2 && r.Item1 < (ulong)offset + size)) throw new InvalidDataException("Componentes superpuestos.");
            ranges.Add(Tuple.Create(offset, offset + size));
            end += size;
            parts.Add(new { Pid = id, Size = size, Version = VersionAt(bytes, d + 24) });
        }
        // Because ids are unique, SetEquals with {2,3,4} means count must be exactly 3.
        if (end != bytes.LongLength || !ids.SetEquals(new uint[] { 2, 3, 4 }))
            throw new InvalidDataException("Paquete de 1708 incompleto.");
        return parts;
    }
    internal static FirmwarePackage Download1708(string current, string fingerprint, string serial)
    {
        return DownloadModel(0x02ea, current, fingerprint, serial);
    }
    /// <summary>
    /// CheckCurrent throws when the PID has no profile, so profile is non-null from here on and no
    /// request is made for an unsupported version.
    /// </summary>
    internal static FirmwarePackage DownloadModel(int pid, string current, string fingerprint, string serial)
    {
        var profile = FirmwareProfiles.Find(pid);
        FirmwareProfiles.CheckCurrent(profile, current);
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        byte[] bytes = Fetch(new Uri("https://" + CdnHost + "/accessories/FW/" + Uri.EscapeDataString(profile.Name)),
            8 * 1024 * 1024);
        object parts = FirmwareProfiles.Validate(bytes, pid, profile.Version);
        // Each package gets a folder keyed by its hash, so packages with different contents never
        // share a folder.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrisaTo", "Connect", "Firmware", profile.Hash);
        Directory.CreateDirectory(folder);
        // The random temp name keeps concurrent downloads from writing the same temp file.
        string path = Path.Combine(folder, profile.Name), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // File.Move fails if the destination exists, hence the delete first; the finally block
        // removes the temp file whenever the move did not happen.
        try { File.WriteAllBytes(temp, bytes); if (File.Exists(path)) File.Delete(path); File.Move(temp, path); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return new FirmwarePackage { Path = path, Hash = profile.Hash, Version = profile.Version,
            Current = current, ProductId = pid, Model = XboxCatalog.Find(pid).name, Fingerprint = fingerprint,
            Serial = serial, Parts = parts };
    }
}
