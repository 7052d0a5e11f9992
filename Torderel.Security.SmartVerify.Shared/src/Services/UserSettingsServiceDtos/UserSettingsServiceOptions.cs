/*
 * Where the user settings file lives, bound from the UserSettingsServiceOptions section; the name
 * may hold environment variables such as %APPDATA%.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class UserSettingsServiceOptions
    {
        public string FileName { get; set; }
    }
}
