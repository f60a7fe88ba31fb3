/*
 * Declares an internal settings sender class that has no members.
 */
namespace PririTor.Classes.Telegram
{
    internal class SettingsSender
    {
    }
}
