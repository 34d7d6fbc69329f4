/*
 * Lets signing code trigger a success haptic through one parameterless call.
 */
namespace LANBEVIA.App.Services;

public interface ISigningHaptics
{
    void Success();
}
