/*
 * Names the three window caption buttons: minimize, maximize and close.
 */
namespace QQ2008RevivalClient {
    internal enum CaptionButtonKind {
        Minimize,
        Maximize,
        Close
    }
}
