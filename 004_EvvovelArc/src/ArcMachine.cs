/*
 * Computes the machine binding that ARC licenses are matched against. The binding pairs a SHA-256
 * of the platform machine identifier, salted with the product and OS label, with a SHA-256 of a
 * random per-install id kept in a file. CurrentBinding reads the platform id and throws when none
 * is available. It then gets or creates the install-id file through EnsureInstallIdHash. That file
 * is written to a temporary name and moved into place, with owner-only permissions on non-Windows
 * systems.
 */
namespace Evvovel.Arc;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public static class ArcMachine
{
	public static string Sha256Hex(string value)
	{
		// Returns 64 lower-case hex characters, the form the license's bound hashes are compared
		// against (case-insensitively).
		return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
	}

	public static ArcMachineBinding CurrentBinding(string product, string? installIdPath = null)
	{
		// When the platform source is empty, ReadPlatformMachineId falls back to the
		// ARC_MACHINE_ID environment variable. If that is also empty, binding is refused with an
		// exception instead of hashing an empty id.
		string machineId = ReadPlatformMachineId() ?? "";
		if (string.IsNullOrWhiteSpace(machineId))
		{
			throw new InvalidOperationException("ARC_ERR_MACHINE_ID_UNAVAILABLE: A stable machine identifier could not be read.");
		}
		string normalizedProduct = NormalizeProduct(product);
		// The product, the OS label and the lower-cased machine id all feed the hash. The same
		// machine therefore gives different fingerprints per product and per OS.
		string materialHash = Sha256Hex($"evvovel.arc.machine/1\nproduct={normalizedProduct}\nos={PlatformName()}\nid={machineId.Trim().ToLowerInvariant()}");
		string installIdHash = EnsureInstallIdHash(installIdPath ?? DefaultInstallIdPath(normalizedProduct));
		return new ArcMachineBinding(materialHash, installIdHash);
	}

	public static string DefaultInstallIdPath(string product)
	{
		string root;
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			if (string.IsNullOrWhiteSpace(root))
			{
				root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
		}
		else
		{
			root = Environment.GetEnvironmentVariable("XDG_STATE_HOME") ?? "";
			if (string.IsNullOrWhiteSpace(root))
			{
				root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
			}
		}
		// For example, product "My Game!" is stored under ".../Evvovel/ARC/my-game-/install.id".
		return Path.Combine(root, "Evvovel", "ARC", SafePathSegment(product), "install.id");
	}

	public static string EnsureInstallIdHash(string path)
	{
		string fullPath = Path.GetFullPath(path);
		if (!File.Exists(fullPath))
		{
			// The new id is written to a uniquely named temp file with CreateNew and flushed to
			// disk before being moved into place. Readers therefore never see a partly written
			// install.id.
			string directory = Path.GetDirectoryName(fullPath) ?? ".";
			Directory.CreateDirectory(directory);
			string tempPath = Path.Combine(directory, ".install-id." + Guid.NewGuid().ToString("N") + ".tmp");
			try
			{
				byte[] bytes = new UTF8Encoding(false).GetBytes(Guid.NewGuid().ToString("N"));
				using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
				{
					stream.Write(bytes);
					stream.Flush(flushToDisk: true);
				}
				SetPrivateInstallIdPermissions(tempPath);
				try
				{
					File.Move(tempPath, fullPath);
				}
				catch (IOException) when (File.Exists(fullPath))
				{
				}
			}
			finally
			{
				// Removes the temp file whenever the move did not consume it; any failure to
				// delete is ignored.
				try
				{
					if (File.Exists(tempPath))
					{
						File.Delete(tempPath);
					}
				}
				catch
				{
				}
			}
		}
		// Permissions are reapplied on every call, covering files created by earlier runs or by
		// other processes.
		SetPrivateInstallIdPermissions(fullPath);
		string value = File.ReadAllText(fullPath, Encoding.UTF8).Trim();
		if (value.Length == 0)
		{
			// An empty or whitespace-only install.id is rejected rather than hashed.
			throw new InvalidDataException("ARC_ERR_INSTALL_ID_INVALID");
		}
		return Sha256Hex(value);
	}

	private static void SetPrivateInstallIdPermissions(string path)
	{
		if (OperatingSystem.IsWindows())
		{
			return;
		}

		try
		{
			// Restricts the file to owner read and write (0600). Permission errors are ignored, so
			// binding still works where the mode cannot be changed.
			File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
		}
		catch (Exception error) when (
			error is PlatformNotSupportedException
			|| error is UnauthorizedAccessException
			|| error is IOException)
		{
		}
	}

	private static string? ReadPlatformMachineId()
	{
		string? value = null;
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			value = ReadWindowsMachineGuid();
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			// Tries the systemd path first, then the D-Bus copy, and takes the first non-blank
			// content.
			value = ReadFirstExistingFile("/etc/machine-id", "/var/lib/dbus/machine-id");
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			value = ReadMacHardwareUuid();
		}
		// Also covers platforms other than these three, which rely solely on the environment
		// variable.
		return string.IsNullOrWhiteSpace(value) ? Environment.GetEnvironmentVariable("ARC_MACHINE_ID") : value;
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static string? ReadWindowsMachineGuid()
	{
		// Any registry failure yields null, so CurrentBinding can fall back to the environment
		// variable.
		try
		{
			using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
			return key?.GetValue("MachineGuid")?.ToString();
		}
		catch
		{
			return null;
		}
	}

	private static string? ReadFirstExistingFile(params string[] paths)
	{
		foreach (string path in paths)
		{
			try
			{
				if (File.Exists(path))
				{
					string value = File.ReadAllText(path, Encoding.UTF8).Trim();
					if (!string.IsNullOrWhiteSpace(value))
					{
						return value;
					}
				}
			}
			catch
			{
			}
		}
		return null;
	}

	private static string? ReadMacHardwareUuid()
	{
		try
		{
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = "/usr/sbin/ioreg",
				Arguments = "-rd1 -c IOPlatformExpertDevice",
				RedirectStandardOutput = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			using Process? process = Process.Start(startInfo);
			if (process is null)
			{
				return null;
			}
			// Output is read fully before waiting, so a full output pipe cannot block the child;
			// the wait itself is capped at one second.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit(1000);
			foreach (string line in output.Split('\n'))
			{
				if (line.Contains("IOPlatformUUID", StringComparison.Ordinal))
				{
					// Takes the text between the first quote after '=' and the last quote on the
					// line. For example, "IOPlatformUUID" = "ABC-123" yields ABC-123.
					int first = line.IndexOf('"', line.IndexOf('='));
					int last = line.LastIndexOf('"');
					if (first >= 0 && last > first)
					{
						return line.Substring(first + 1, last - first - 1);
					}
				}
			}
		}
		catch
		{
		}
		return null;
	}

	private static string PlatformName()
	{
		// The label is part of the fingerprint material, so changing these strings changes every
		// machine hash.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "windows";
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macos";
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "linux";
		return "unknown";
	}

	private static string NormalizeProduct(string product)
	{
		return product.Trim().ToLowerInvariant();
	}

	private static string SafePathSegment(string value)
	{
		StringBuilder builder = new StringBuilder();
		string product = NormalizeProduct(value);
		foreach (char ch in product)
		{
			// Characters other than letters, digits, '-', '_' and '.' become '-', which keeps
			// separators and other path characters out of the folder name. A blank product becomes
			// "default".
			builder.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.' ? ch : '-');
		}
		return builder.Length == 0 ? "default" : builder.ToString();
	}
}
