/*
 * Properties that describe how one input field is labelled and shown.
 */
namespace LPRService
{
    public interface IHint
    {
        string Label { get; set; }
        string Description { get; set; }
        string PlaceHolder { get; set; }
        bool Password { get; set; }
    }
}
