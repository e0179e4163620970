using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Registra los manejadores globales de excepciones (dominio y tasks) para evitar cierres silenciosos.
/// </summary>
static class GlobalExceptionHandlers
{
    /// <summary>
    /// Suscribe los eventos de excepción no manejada para escribir detalles en error.log.
    /// </summary>
    public static void Register()
    {
        // ExceptionObject is typed as object, so the cast can yield null; LogException then writes
        // only the time and source.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            LogException("AppDomain.UnhandledException", ex);
        };

        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            LogException("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marking the exception observed stops the runtime from applying its unobserved-task
            // escalation policy after it has been logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Escribe en error.log todas las excepciones (incluyendo interiores) sin propagar fallos de Logger.
    /// </summary>
    private static void LogException(string source, Exception ex)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("Time: " + DateTime.Now.ToString("O"));
            sb.AppendLine("Source: " + source);
            if (ex != null)
            {
                sb.AppendLine("Exception:");
                sb.AppendLine(ex.ToString());
                // The FileName of a FileNotFoundException is written separately as well, for the
                // outer exception and for each inner one.
                if (ex is FileNotFoundException fnf)
                {
                    sb.AppendLine("Missing file: " + fnf.FileName);
                }
                // Every level of the InnerException chain is written in full, each under a
                // separator line.
                var inner = ex.InnerException;
                while (inner != null)
                {
                    sb.AppendLine("---- InnerException ----");
                    sb.AppendLine(inner.ToString());
                    if (inner is FileNotFoundException fnf2)
                    {
                        sb.AppendLine("Missing file: " + fnf2.FileName);
                    }
                    inner = inner.InnerException;
                }
            }
            // The relative path resolves against the process working directory, so the log
            // location depends on where the app was started.
            File.AppendAllText("error.log", sb.ToString());
        }
        catch
        {
            // No romper la app por error al loguear
        }
    }
}
