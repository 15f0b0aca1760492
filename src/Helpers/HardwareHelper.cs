/*
 * Derives a short machine identifier. It hashes the Linux machine id, or the machine name when
 * that file is missing, empty or unreadable, and formats part of the hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace Sistemainventario.Helpers;

public static class HardwareHelper
{
    // ID corto y estable derivado de la identidad de este equipo
    public static string GetMachineId()
    {
        string identidad = Environment.MachineName;
        try
        {
            if (File.Exists("/etc/machine-id"))
            {
                var id = File.ReadAllText("/etc/machine-id").Trim();
                if (id.Length > 0) identidad = id;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identidad));
        // Only the first 8 of the 32 hash bytes are used: 16 uppercase hex characters, split into
        // four groups as XXXX-XXXX-XXXX-XXXX.
        var hex = Convert.ToHexString(hash, 0, 8);
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }
}
