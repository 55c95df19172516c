/*
 * DESFire generations chosen from version bytes; Description attributes supply short display
 * labels.
 */
using System.ComponentModel;

namespace Alrimex.Rfid.Twn4;

public enum TagSubType
{
    Unknown = 0,
    [Description("EV1")]
    DesfireEV1 = 1,
    [Description("EV2")]
    DesfireEV2 = 2,
    [Description("EV3")]
    DesfireEV3 = 3,
    [Description("Light")]
    DesfireLight = 4
}
