/*
 * Reports and changes whether this executable starts when the current user signs in to Windows,
 * through the per-user Run registry value. Status reads the Run value and, only if it exists, the
 * matching StartupApproved value, then Describe turns them into a status dictionary. Configure
 * writes or deletes the Run value and returns a fresh Status. Registry access failures become a
 * fixed message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace RalleVan.Live
{
    // Uses the standard per-user Run key, so no administrator rights are
    // needed to change it.
    internal static class WindowsStartup
    {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Approval = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string ValueName = "Toolkit RalleVan";
        private const string ReadError = "Não foi possível verificar a inicialização com o Windows.";
        private const string WriteError = "Não foi possível alterar a inicialização com o Windows para este usuário.";

        internal static Dictionary<string, object> Status()
        {
            try
            {
                object value = ReadValue(Run);
                // The approval data is read only when a Run entry exists, and is kept only if it
                // is binary.
                byte[] approval = value == null ? null : ReadValue(Approval) as byte[];
                return Describe(typeof(WindowsStartup).Assembly.Location, value, approval);
            }
            catch (Exception error)
            {
                // Only access and I/O errors are reported as unavailable; any other exception
                // propagates.
                if (!IsRegistryError(error)) throw;
                return Payload.Obj("available", false, "enabled", false,
                    "registered", false, "blocked", false, "message", ReadError);
            }
        }

        /// <summary>
        /// Errors thrown here for an unusable path or an uncreatable key are not registry errors,
        /// so they propagate with their own message.
        /// </summary>
        internal static Dictionary<string, object> Configure(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    string command = CommandFor(typeof(WindowsStartup).Assembly.Location);
                    if (command == null)
                        throw new InvalidOperationException(
                            "Mova o Toolkit para uma pasta local com caminho mais curto e tente novamente.");
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Run))
                    {
                        if (key == null) throw new InvalidOperationException(WriteError);
                        key.SetValue(ValueName, command, RegistryValueKind.String);
                    }
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Run, true))
                    {
                        // Deleting with throwOnMissingValue false makes disabling succeed when no
                        // entry exists.
                        if (key != null) key.DeleteValue(ValueName, false);
                    }
                }
            }
            catch (Exception error)
            {
                if (!IsRegistryError(error)) throw;
                // Registry failures are rewrapped with the user-facing write message, keeping the
                // original as the inner exception.
                throw new InvalidOperationException(WriteError, error);
            }
            return Status();
        }

        /// <summary>
        /// Enabled requires the stored command to equal this executable's quoted path, ignoring
        /// case, and no block flag. A value pointing elsewhere still counts as registered.
        /// </summary>
        internal static Dictionary<string, object> Describe(string executable, object value, byte[] approval)
        {
            string expected = CommandFor(executable);
            bool present = value != null;
            bool matching = expected != null && string.Equals(expected, value as string, StringComparison.OrdinalIgnoreCase);
            // Blocked only when at least 12 approval bytes exist and their first four, read as an
            // unsigned 32-bit integer, equal 3 or 7.
            bool blockedByWindows = present && approval != null && approval.Length >= 12 &&
                (BitConverter.ToUInt32(approval, 0) == 3 || BitConverter.ToUInt32(approval, 0) == 7);
            bool enabled = matching && !blockedByWindows;
            // Messages are chosen in priority order: an unusable path first, then blocked,
            // enabled, another copy registered, and finally absent.
            string message = expected == null
                ? "Mova o Toolkit para uma pasta local com caminho mais curto para ativar."
                : blockedByWindows
                    ? "O Windows desativou o Toolkit no início da sessão. Confira em Configurações > Aplicativos > Inicialização."
                    : enabled
                        ? "O Toolkit abrirá quando você entrar no Windows."
                        : present
                            ? "A inicialização aponta para outra cópia do Toolkit. Ative para usar esta."
                            : "Ative para abrir o Toolkit ao entrar no Windows.";
            return Payload.Obj("available", true, "enabled", enabled, "registered", present,
                "blocked", blockedByWindows, "message", message);
        }

        /// <summary>
        /// Returns null for empty, over-258-character, invalid-character or relative paths.
        /// Otherwise it quotes the path so spaces survive, e.g. C:\A B\t.exe becomes "C:\A
        /// B\t.exe".
        /// </summary>
        internal static string CommandFor(string executable)
        {
            if (string.IsNullOrWhiteSpace(executable) || executable.Length > 258 ||
                executable.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                !Path.IsPathRooted(executable)) return null;
            return "\"" + executable + "\"";
        }

        private static object ReadValue(string keyPath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                // Environment names stay unexpanded so the raw stored text is compared. Returns
                // null when the key or the value is missing.
                return key == null ? null :
                    key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
        }

        private static bool IsRegistryError(Exception error)
        {
            return error is SecurityException || error is UnauthorizedAccessException ||
                error is IOException;
        }
    }
}
