/// <summary>
/// Declares a public class with no members, so its instances hold no state and have no behavior.
/// </summary>
public class WebGLCopyAndPasteAPI
{
}
