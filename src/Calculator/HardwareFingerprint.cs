/*
 * Derives a per-machine identifier for binding licenses. It prefers a registry value read from a
 * LocalMachine subkey in the 64-bit view, combined with the result of ReadHardwareSerial or,
 * failing that, the system volume serial. After those come each source alone, and finally an id
 * stored in a file under the app data folder. The chosen raw string is hashed with SHA-256 and
 * cached for the lifetime of the process. Changing the precedence or any label string changes the
 * fingerprint, so licenses already issued against the old fingerprint would no longer match.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Catalog;
using Resources;

namespace Calculator;

internal static partial class HardwareFingerprint
{
    private static readonly object Sync = new object();

    private static string cachedFingerprint;

    private static readonly string[] InvalidSerials = new string[13]
    {
        Strings.q(), Strings.i(), Strings.aGH(), Strings.aGh(), Strings.aGI(), Strings.aGi(), Strings.aGJ(), Strings.aGj(), Strings.aGK(), Strings.aGk(),
        Strings.aGL(), Strings.aGl(), Strings.aGM()
    };

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

    /// <summary>
    /// Double-checked locking: the unlocked read is the fast path, and the second null test under
    /// Sync makes sure only one thread builds the value.
    /// </summary>
    internal static string GetFingerprint()
    {
        if (cachedFingerprint != null)
        {
            return cachedFingerprint;
        }

        lock (Sync)
        {
            if (cachedFingerprint == null)
            {
                cachedFingerprint = HashHex(BuildRawIdentity());
            }
        }

        return cachedFingerprint;
    }

    /// <summary>
    /// Falls back to Strings.q() when MachineName is null or throws.
    /// </summary>
    internal static string GetMachineName()
    {
        try
        {
            return Environment.MachineName ?? Strings.q();
        }
        catch
        {
            return Strings.q();
        }
    }

    /// <summary>
    /// Each branch prefixes the components with its own label or separator strings. That keeps the
    /// combinations distinct, so a guid-plus-serial identity hashes differently from a guid-only
    /// one.
    /// </summary>
    private static string BuildRawIdentity()
    {
        string machineGuid = ReadMachineGuid();
        string hardwareSerial = ReadHardwareSerial();
        if (!string.IsNullOrEmpty(machineGuid) && !string.IsNullOrEmpty(hardwareSerial))
        {
            return Strings.aGA() + machineGuid + Strings.aGa() + hardwareSerial;
        }

        string volumeSerial = ReadVolumeSerial();
        if (!string.IsNullOrEmpty(machineGuid) && !string.IsNullOrEmpty(volumeSerial))
        {
            return Strings.aGA() + machineGuid + Strings.aGB() + volumeSerial;
        }

        if (!string.IsNullOrEmpty(machineGuid))
        {
            return Strings.aGA() + machineGuid;
        }

        if (!string.IsNullOrEmpty(hardwareSerial))
        {
            return Strings.aGb() + hardwareSerial;
        }

        if (!string.IsNullOrEmpty(volumeSerial))
        {
            return Strings.aGC() + volumeSerial;
        }

        return Strings.aGc() + GetOrCreateInstallId();
    }

    /// <summary>
    /// A null value hashes as Strings.q(). License.VerifyLicense requires 64 characters from the
    /// fingerprint, which the 32-byte hash produces only if each byte is formatted as two
    /// characters.
    /// </summary>
    private static string HashHex(string value)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash =
                sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? Strings.q()));
            StringBuilder stringBuilder = new StringBuilder(64);
            foreach (byte item in hash)
            {
                stringBuilder.Append(item.ToString(Strings.afJ()));
            }

            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// A missing subkey or value passes null into Clean, and any exception returns Strings.q().
    /// Either way the caller's IsNullOrEmpty tests treat the source as absent.
    /// </summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.RegistryKey
                       .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                           Microsoft.Win32.RegistryView.Registry64)
                       .OpenSubKey(Strings.aGD()))
            {
                return Clean(registryKey?.GetValue(Strings.aGd()) as string);
            }
        }
        catch
        {
            return Strings.q();
        }
    }

    /// <summary>
    /// Reads the serial of the drive that holds the system folder. If the root cannot be found, a
    /// resource path is used instead. A serial of zero, or a failed call, counts as absent.
    /// </summary>
    private static string ReadVolumeSerial()
    {
        try
        {
            string pathRoot =
                System.IO.Path.GetPathRoot(
                    Environment.GetFolderPath(Environment.SpecialFolder.System));
            if (string.IsNullOrEmpty(pathRoot))
            {
                pathRoot = Strings.aGF();
            }

            if (GetVolumeInformation(pathRoot, null, 0, out var serialNumber, out var _, out var _,
                    null, 0) && serialNumber != 0)
            {
                return serialNumber.ToString(Strings.aGf(), global::System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch
        {
        }

        return Strings.q();
    }

    /// <summary>
    /// FileMode.CreateNew fails rather than overwriting when another process has already written
    /// the file. The IOException branch then re-reads the file and takes that id, falling back to
    /// this run's id if the file is still unreadable. Flushing to disk helps the id survive a
    /// crash, so later runs produce the same fingerprint. Any other failure returns a fixed
    /// resource string.
    /// </summary>
    private static string GetOrCreateInstallId()
    {
        try
        {
            string path = System.IO.Path.Combine(AppConfig.AppDataFolder(), Strings.aGG());
            string existingId = ReadIdFile(path);
            if (existingId != null)
            {
                return existingId;
            }

            System.IO.Directory.CreateDirectory(AppConfig.AppDataFolder());
            string newId = Guid.NewGuid().ToString(Strings.Cp());
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(newId);
                using System.IO.FileStream fileStream = new System.IO.FileStream(path,
                    System.IO.FileMode.CreateNew, System.IO.FileAccess.Write,
                    System.IO.FileShare.None);
                fileStream.Write(bytes, 0, bytes.Length);
                fileStream.Flush(flushToDisk: true);
                return newId;
            }
            catch (System.IO.IOException)
            {
                return ReadIdFile(path) ?? newId;
            }
        }
        catch
        {
            return Strings.aGg();
        }
    }

    /// <summary>
    /// Returns null, never an empty string, when the file is missing, unreadable or blank after
    /// cleaning. This lets the caller tell "no id" apart from an id.
    /// </summary>
    private static string ReadIdFile(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                string text = Clean(System.IO.File.ReadAllText(path));
                if (text.Length > 0)
                {
                    return text;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The second Trim also strips NUL characters, which a plain Trim leaves in place.
    /// </summary>
    private static string Clean(string value)
    {
        return (value ?? Strings.q()).Trim().Trim('\0', ' ', '\r', '\n', '\t');
    }
}
