/*
 * Sink for information, success and error messages, implemented by ConsoleService.
 */
namespace ezsshShared.Services
{
    public interface IOutputService
    {
        void WriteInformation(string message);
        void WriteSuccess(string message);
        void WriteError(string message);
        void WriteError(Exception exception);
    }
}
