/*
 * Carries a single Error value, whose type is imported statically from Json, as a public field.
 */
using static Usbdrv.Json;

namespace Usbdrv.Rfid.Twn4
{
    public class TagInfoError
    {
        public Error Error;
    }
}
