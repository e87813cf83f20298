/*
 * Schedules and deletes a Windows Task Scheduler job that runs a given executable with "--cleanup
 * <id>" as SYSTEM, reaching the scheduler through late-bound COM. Register and Remove both build
 * the task name from a validated id, so they address the same task in the root folder. Register
 * refuses to replace an existing task, while Remove ignores one that is already gone.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FireNative
{
    /// <summary>
    /// Registers and removes the temporary tunnel cleanup task through the local Task Scheduler COM API.
    /// </summary>
    public static class CleanupScheduler
    {
        static string Name(string id) { FireApi.ValidateId(id); return "FIRE-" + id; }
        public static void Register(string id, string executable, DateTime expiresUtc)
        {
            string name = Name(id); executable = Path.GetFullPath(executable);
            // The expiry must be a UTC-kind DateTime strictly in the future and at most 25 hours
            // ahead, so a local-kind time or one 26 hours out is rejected before any COM call.
            if (!File.Exists(executable) || expiresUtc.Kind != DateTimeKind.Utc || expiresUtc <= DateTime.UtcNow || expiresUtc > DateTime.UtcNow.AddHours(25))
                throw new ArgumentException("Invalid cleanup task");
            Type scheduler = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Task Scheduler unavailable");
            dynamic service = Activator.CreateInstance(scheduler); service.Connect();
            dynamic folder = service.GetFolder("\\");
            // If GetTask succeeds, the name is taken and the throw fires; only the not-found cases
            // let registration continue.
            try { folder.GetTask(name); throw new InvalidOperationException("FIRE cleanup task already exists"); } catch (FileNotFoundException) { } catch (COMException x) { if (x.ErrorCode != -2147024894) throw; }
            dynamic def = service.NewTask(0);
            def.RegistrationInfo.Description = "FIRE temporary tunnel cleanup";
            def.Principal.UserId = "SYSTEM"; def.Principal.LogonType = 5; def.Principal.RunLevel = 1;
            def.Settings.StartWhenAvailable = true; def.Settings.DisallowStartIfOnBatteries = false; def.Settings.StopIfGoingOnBatteries = false; def.Settings.ExecutionTimeLimit = "PT5M";
            dynamic trigger = def.Triggers.Create(1);
            // The boundary is converted to local time and written without a zone offset, so it is
            // read as local wall-clock time.
            trigger.StartBoundary = expiresUtc.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:ss");
            // After the start boundary, the action repeats every five minutes for one day.
            trigger.Repetition.Interval = "PT5M"; trigger.Repetition.Duration = "P1D";
            def.Triggers.Create(8);
            dynamic action = def.Actions.Create(0);
            action.Path = executable; action.Arguments = "--cleanup " + id;
            folder.RegisterTaskDefinition(name, def, 2, "SYSTEM", null, 5, null);
        }
        public static void Remove(string id)
        {
            Type t = Type.GetTypeFromProgID("Schedule.Service"); dynamic s = Activator.CreateInstance(t); s.Connect();
            // A missing task counts as already removed, so Remove can be called more than once.
            try { s.GetFolder("\\").DeleteTask(Name(id), 0); } catch (FileNotFoundException) { } catch (COMException x) { if (x.ErrorCode != -2147024894) throw; }
        }
    }
}
