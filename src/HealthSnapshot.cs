/*
 * Builds a short list of status rows: one for free space on the system drive, then one for each
 * watched Windows service, each rated OK, note, check or unknown. Read passes the real probes, a
 * DriveInfo on the root of env.SystemRoot and a local ServiceController, to Build as delegates, so
 * Build can also run with other probes. Build catches only the exception kinds accepted by
 * IsReadFailure and turns them into Unknown rows, so one failed probe does not stop the rest.
 * Other exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;

namespace PriroTix
{
    internal enum HealthState { Ready, Info, Warning, Unknown }

    /// <summary>
    /// A small, deterministic overview for non-technical readers. It reports facts without trend
    /// terminology such as "stable", "improving" or "worsening".
    /// </summary>
    internal sealed class HealthRow
    {
        public readonly string Name;
        public readonly string Detail;
        public readonly HealthState State;

        public HealthRow(string name, HealthState state, string detail)
        {
            Name = name;
            State = state;
            Detail = detail;
        }

        /// <summary>
        /// Maps State to the word shown to the reader; Unknown and any value outside the enum fall
        /// through to Unbekannt.
        /// </summary>
        public string Label
        {
            get
            {
                switch (State)
                {
                    case HealthState.Ready: return "OK";
                    case HealthState.Info: return "Hinweis";
                    case HealthState.Warning: return "Prüfen";
                    default: return "Unbekannt";
                }
            }
        }

        /// <summary>
        /// For example, a running print spooler displays as Druckwarteschlange · OK: Läuft.
        /// </summary>
        public string ToDisplay()
        {
            return Name + " · " + Label + ": " + Detail;
        }
    }

    internal static class HealthSnapshot
    {
        /// <summary>
        /// ServiceNames and Titles are parallel arrays: index i of one names the service and index
        /// i of the other gives its display title. Build indexes Titles by the length of
        /// ServiceNames, so both must keep the same length and order.
        /// </summary>
        private static readonly string[] ServiceNames = { "Spooler", "wuauserv", "BITS", "Audiosrv", "AudioEndpointBuilder" };
        private static readonly string[] Titles = { "Druckwarteschlange", "Windows Update", "Hintergrundübertragung", "Windows-Audio", "Audio-Endpunkterstellung" };

        public static List<HealthRow> Read(Env env)
        {
            return Build(delegate()
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(env.SystemRoot));
                // A drive that is not ready raises IOException, which Build turns into an Unknown
                // row.
                if (!drive.IsReady) throw new IOException("Systemlaufwerk nicht verfügbar.");
                return Tuple.Create(drive.AvailableFreeSpace, drive.TotalSize);
            }, delegate(string service)
            {
                // The controller is disposed after Status is read. A service name that does not
                // exist on the local machine throws InvalidOperationException, which Build reports
                // as Unknown.
                using (ServiceController controller = new ServiceController(service, "."))
                {
                    return controller.Status;
                }
            });
        }

        internal static List<HealthRow> Build(Func<Tuple<long, long>> storage, Func<string, ServiceControllerStatus> query)
        {
            // Rows always start with the drive row, followed by one row per service in
            // ServiceNames order, whether or not each could be read.
            List<HealthRow> rows = new List<HealthRow>();
            try
            {
                Tuple<long, long> space = storage();
                rows.Add(Storage(space.Item1, space.Item2));
            }
            catch (Exception error) when (IsReadFailure(error))
            {
                rows.Add(new HealthRow("Systemlaufwerk", HealthState.Unknown, "Freier Speicher konnte nicht gelesen werden."));
            }

            for (int i = 0; i < ServiceNames.Length; i++)
            {
                try { rows.Add(Service(Titles[i], query(ServiceNames[i]))); }
                catch (Exception error) when (IsReadFailure(error))
                {
                    rows.Add(new HealthRow(Titles[i], HealthState.Unknown, "Dienststatus konnte nicht gelesen werden."));
                }
            }
            return rows;
        }

        /// <summary>
        /// ArgumentException also covers ArgumentNullException, such as a null or unusable drive
        /// root. Anything not listed here, such as NullReferenceException, escapes Build.
        /// </summary>
        private static bool IsReadFailure(Exception error)
        {
            return error is IOException || error is InvalidOperationException || error is UnauthorizedAccessException ||
                   error is System.ComponentModel.Win32Exception || error is System.Security.SecurityException ||
                   error is ArgumentException;
        }

        private static HealthRow Storage(long free, long total)
        {
            // Impossible sizes, such as a total of zero or free space larger than the total, give
            // Unknown instead of a percentage; this also prevents a division by zero.
            if (total <= 0 || free < 0 || free > total)
                return new HealthRow("Systemlaufwerk", HealthState.Unknown, "Keine gültigen Speicherwerte.");
            double percent = 100.0 * free / total;
            // 1073741824 is the number of bytes in one GiB (2^30).
            string text = string.Format(CultureInfo.CurrentCulture,
                "{0:N1} GiB frei von {1:N1} GiB ({2:N1} %).", free / 1073741824.0, total / 1073741824.0, percent);
            // Low means under 10 % free or under 5 GiB (5368709120 bytes). For example, 4 GiB free
            // of 500 GiB is 0.8 % and gives Warning, while 20 GiB of 200 GiB is exactly 10.0 %
            // with more than 5 GiB free, so it stays OK.
            bool low = percent < 10 || free < 5368709120L;
            return new HealthRow("Systemlaufwerk", low ? HealthState.Warning : HealthState.Ready,
                low ? text + " Wenig Platz kann Windows-Updates erschweren." : text);
        }

        private static HealthRow Service(string title, ServiceControllerStatus status)
        {
            // Only Running is OK. Stopped and Paused are notes, and every pending state falls to
            // the default note, so a service row is never a Warning.
            switch (status)
            {
                case ServiceControllerStatus.Running:
                    return new HealthRow(title, HealthState.Ready, "Läuft.");
                case ServiceControllerStatus.Stopped:
                    return new HealthRow(title, HealthState.Info, "Gestoppt. Manche Dienste starten erst bei Bedarf.");
                case ServiceControllerStatus.Paused:
                    return new HealthRow(title, HealthState.Info, "Pausiert.");
                default:
                    return new HealthRow(title, HealthState.Info, "Der Dienst wechselt gerade seinen Zustand.");
            }
        }
    }
}
