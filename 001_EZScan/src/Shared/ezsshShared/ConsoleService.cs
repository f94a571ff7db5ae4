/*
 * Writes each message to the console and, when a logger was given, to the logger as well.
 * Information appears in the default color. Success appears in green and is logged as Information.
 * Errors appear in red and are logged as Error.
 */
using Microsoft.Extensions.Logging;

namespace ezsshShared.Services
{
    /// <summary>
    /// Writes to the console and to the logger (Application Insights, Event Log)
    /// </summary>
    public class ConsoleService : IOutputService
    {
        private readonly ILogger _logger;

        public ConsoleService(ILogger logger)
        {
            _logger = logger;
        }

        public void WriteInformation(string message)
        {
            Console.WriteLine(message);
            _logger?.LogInformation(message);
        }

        public void WriteSuccess(string message)
        {
            Write(message, ConsoleColor.Green);
            _logger?.LogInformation(message);
        }

        public void WriteError(string message)
        {
            Write(message, ConsoleColor.Red);
            _logger?.LogError(message);
        }

        public void WriteError(Exception exception)
        {
            // The console gets only "Error: " plus the message, while the logger gets the whole
            // exception, stack trace included.
            Write("Error: " + exception.Message, ConsoleColor.Red);
            _logger?.LogError(exception, exception.Message);
        }

        private static void Write(string message, ConsoleColor color)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            // Resetting after each line keeps later plain writes in the default color.
            Console.ResetColor();
        }
    }
}
