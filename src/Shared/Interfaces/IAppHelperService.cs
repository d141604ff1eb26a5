/*
 * Exposes the directory under which the app keeps permanent data.
 */
namespace Shared.Interfaces;

public interface IAppHelperService
{
    string PermanentDataDirectory { get; }
}
