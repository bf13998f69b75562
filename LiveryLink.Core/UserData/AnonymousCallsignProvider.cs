/*
 * Builds a pilot profile holding a machine identifier and a callsign derived from it. The
 * identifier comes from the Windows registry, else from a file under the roaming application data
 * folder, which is created with a fresh GUID when absent. The callsign is seeded from a hash of
 * that GUID, so the same GUID yields the same callsign.
 */
namespace LiveryLink.Core.UserData;
using System;
using System.IO;
using System.IO.Hashing;
using Microsoft.Win32;
using Sentry;
public class AnonymousCallsignProvider
{
    private static readonly string[] _flightNames = new[]
    {
        "Shadow",
        "Phantom",
        "Ghost",
        "Specter",
        "Zero"
    };

    private static readonly string[] _prefixes = new[]
    {
        "Swift",
        "Silent",
        "Clever",
        "Brave",
        "Lucky",
        "Sneaky",
        "Witty",
        "Calm",
        "Bright",
        "Bold"
    };

    private static readonly string[] _names = new[]
    {
        "Viper",
        "Falcon",
        "Maverick",
        "Raptor",
        "Talon",
        "Ghost",
        "Iceman",
        "Cougar",
        "Reaper",
        "Havoc"
    };

    private PilotDetails? _pilotDetails;

    public PilotDetails? GetPilotDetails()
    {
        try
        {
            if (_pilotDetails is not null) return _pilotDetails;

            var machineGuid = GetMachineGuid();
            // A missing GUID still gives a non-null profile without a callsign; null comes only
            // from an exception.
            if (machineGuid is null) return new() { Guid = machineGuid }; // Return empty profile if we can't get the GUID

            // Deterministically generate the callsign based on the machine GUID
            var seed = BitConverter.ToUInt64(XxHash64.Hash(machineGuid.Value.ToByteArray())) & 0xFFFFFFFF; // 32-bit seed
            // The seed fixes Random's sequence, so the order of the Next calls below defines the
            // callsign and reordering them changes every name. There are 5×6×4×10×10 = 12000
            // combinations, such as "Ghost 3-2 | CalmViper".
            var random = new Random((int)seed);
            var flightName = _flightNames[random.Next(_flightNames.Length)];
            var flightNumber1 = random.Next(1, 7); // Single digit 1 to 6
            var flightNumber2 = random.Next(1, 5); // Single digit 1 to 4
            var prefix = _prefixes[random.Next(_prefixes.Length)];
            var name = _names[random.Next(_names.Length)];
            var anonymizedCallsign = $"{flightName} {flightNumber1}-{flightNumber2} | {prefix}{name}";

            // Return the profile with the anonymized callsign
            return new()
            {
                Guid = machineGuid,
                CallsignAnonymised = anonymizedCallsign
            };
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            return null;
        }
    }

    /// <summary>
    /// A missing registry value becomes an empty string, which Guid.Parse rejects, so that case and
    /// any registry error reach the file fallback.
    /// </summary>
    private static Guid? GetMachineGuid()
    {
        try
        {
            // Get the MachineGuid from the registry
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return Guid.Parse(key?.GetValue("MachineGuid") as string ?? string.Empty);
        }
        catch
        {
            // Fallback to /AppData/Roaming/LiveryLink/MachineGuid
            try
            {
                var localFallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LiveryLink", "MachineGuid");
                // A file that exists but does not parse throws into the outer catch and yields
                // null; it is not replaced.
                if (File.Exists(localFallback))
                    return Guid.Parse(File.ReadAllText(localFallback));

                // If we can't read from the local file, generate a new GUID and save it
                var guidFallback = Guid.NewGuid();
                // The LiveryLink folder may not exist yet, and writing the file needs it.
                Directory.CreateDirectory(Path.GetDirectoryName(localFallback)!);
                File.WriteAllText(localFallback, guidFallback.ToString());
                return guidFallback;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                return null;
            }
        }
    }
}
