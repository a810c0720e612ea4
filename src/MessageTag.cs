/*
 * Fixed integer codes for message kinds, with explicit values 0, 11–12 and 51–54 leaving gaps
 * between the groups.
 */
namespace FIRCoreWrapper
{
    public enum MessageTag
    {
        EmptyMessage        = 0,
        ImageRestoreFailed  = 11,
        PreImageRestoreFailed = 12,
        Overall             = 51,
        EraseSystem         = 52,
        ApplyImage          = 53,
        CheckSystem         = 54
    };
  
}
