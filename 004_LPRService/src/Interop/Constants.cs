/*
 * Numeric engine mode codes, Video and Frame, held as unsigned constants.
 */
namespace LPRService.Interop
{
    public static class EngineMode
    {
        public const uint Video = 0x01;
        public const uint Frame = 0x02;
    }
}
