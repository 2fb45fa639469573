using System.Diagnostics;

namespace RegistryScanner
{
    public static class StopwatchExtension
    {
        /// <summary>
        /// Formatta il cronometro in minuti/s (se il tempo supera un minuto presenta in minuti)
        /// </summary>
        /// <param name="watcher">Il cronometro da visualizzare in minuti/secondi</param>
        /// <returns>Una stringa formattata che rappresenta il cronometro</returns>
        public static string FormatElapsed(this Stopwatch watcher)
        {
            // This uses the Minutes component, not TotalMinutes, so hours are dropped: 1 h 2 min 5
            // s shows "2 min e 5 sec".
            if(watcher.Elapsed.Minutes > 0)
                return string.Format("{0} min e {1} sec", watcher.Elapsed.Minutes, watcher.Elapsed.Seconds);

            return string.Format("{0} sec", watcher.Elapsed.Seconds);
        }
    }
}
