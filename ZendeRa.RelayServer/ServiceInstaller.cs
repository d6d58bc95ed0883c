using System;
using System.Diagnostics;

namespace ZendeRa.RelayServer
{
    /// <summary>
    /// Установка и удаление relay как службы Windows через диспетчер служб (sc.exe).
    /// </summary>
    static class ServiceInstaller
    {
        private const string SERVICE_NAME = "QuanelorRelayServer";

        public static bool Install(int port, string accessKey)
        {
            // The executable path is quoted so that a path with spaces stays one token. The
            // service relaunches this program with --service and the same port.
            var binPath = $"\"{Environment.ProcessPath}\" --service -p {port}";
            if (!string.IsNullOrEmpty(accessKey)) binPath += $" -k {accessKey}";

            // sc.exe expects each option name, ending in "=", and its value as separate arguments.
            if (!RunSc("create", SERVICE_NAME, "binPath=", binPath, "start=", "auto"))
            {
                Console.WriteLine($"[Relay] Не удалось создать службу {SERVICE_NAME}.");
                return false;
            }
            Console.WriteLine($"[Relay] Служба {SERVICE_NAME} создана: {binPath}");

            if (!RunSc("start", SERVICE_NAME))
            {
                Console.WriteLine($"[Relay] Служба {SERVICE_NAME} создана, но не запущена.");
                // The service stays registered even though false is returned.
                return false;
            }
            Console.WriteLine($"[Relay] Служба {SERVICE_NAME} запущена (порт {port}).");
            return true;
        }

        public static bool Uninstall()
        {
            RunSc("stop", SERVICE_NAME); // служба может быть уже остановлена
            if (!RunSc("delete", SERVICE_NAME))
            {
                Console.WriteLine($"[Relay] Не удалось удалить службу {SERVICE_NAME}.");
                return false;
            }
            Console.WriteLine($"[Relay] Служба {SERVICE_NAME} удалена.");
            return true;
        }

        private static bool RunSc(params string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false };
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var proc = Process.Start(psi)!;
                proc.WaitForExit();
                // Only a zero exit code counts as success. sc.exe prints its own messages to this
                // console.
                return proc.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Relay] sc.exe: " + ex.Message);
                return false;
            }
        }
    }
}
