/*
 * STAND-IN for the interop types of the outside SmIa COM component: the input channel, language,
 * adaptation type and adaptation data info that Client and the sync client exchange. Only the
 * members that the code uses; the numbers are this stand-in's own.
 */
namespace TalleRia.Interop.SmIa
{
    public enum InputChannelId
    {
        ID_UNKNOWN,
        ID_INVALID,
        ID_MICROPHONE,
        ID_TELEPHONE
    }

    public enum Bandwidth
    {
        UNKNOWN,
        INVALID,
        BW_8KHZ,
        BW_16KHZ
    }

    public enum Resolution
    {
        UNKNOWN,
        INVALID,
        RES_8BIT,
        RES_16BIT
    }

    /// <summary>
    /// Languages; the sync server's data folder names its language folders after these names.
    /// </summary>
    public enum LanguageId
    {
        LID_NONE,
        LID_EN_US,
        LID_DE_DE,
        LID_FR_FR
    }

    public enum AdaptationType
    {
        ADA_TRANSCRIBED
    }

    public struct SInputChannel
    {
        public InputChannelId type;
        public Bandwidth bw;
        public Resolution res;
    }

    public interface IAdaptationDataInfo
    {
        int Size { get; }
        string User { get; }
    }
}
