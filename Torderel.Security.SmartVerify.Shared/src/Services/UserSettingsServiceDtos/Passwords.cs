/*
 * The passwords kept for one smart card.
 */
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class Passwords
    {
        public List<EbicsPassword> EbicsPasswords { get; set; } = new List<EbicsPassword>();
    }
}
