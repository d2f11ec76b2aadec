/*
 * Two enums give fixed integer numbers to kinds of configuration property and to configuration
 * sections, both starting at 1.
 */
using System;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Values 1 through 18 without gaps; default(ConfigProperty) is 0, which names no member.
    /// </summary>
    public enum ConfigProperty
    {
        Index =1,
        Tag=2,
        Type =3,
        Size =4,
        Q_Format = 5,
        Label =6,
        Datatype =7,
        Items =8,
        ItemValues =9,
        Minimum =10,
        Maximum =11,
        Step =12,
        Default =13,
        Component =14,
        Edit =15,
        Show =16,
        Description =17,
        Dialog =18
    }
    /// <summary>
    /// Values 1 through 21 without gaps, set explicitly so reordering members keeps each number
    /// unchanged.
    /// </summary>
    public enum ConfigIndex
    {
        ProductName = 1,
        ProductID = 2,
        MemorySize = 3,
        USBID = 4,
        Atmel = 5,
        CSR = 6,
        DSP = 7,
        NXP_KU84 = 8,
        SendFactoryTest = 9,
        LEDs = 10,
        LogSize = 11,
        MultipleVersions = 12,
        VoicePrompts = 13,
        Upgrade = 14,
        RetrieveLog = 15,
        Configuration = 16,
        Audio = 17,
        CSCommand = 18,
        Components = 19,
        HwRev =20,
        AcmpVer =21
    }
}
