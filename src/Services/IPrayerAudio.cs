/*
 * Lets callers switch prayer-time audio silencing on or off through one method.
 */
namespace SelriRix.Radio.Services;

public interface IPrayerAudio
{
    void SetPrayerSilenced(bool isSilenced);
}
