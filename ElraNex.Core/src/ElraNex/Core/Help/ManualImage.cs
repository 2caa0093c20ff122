namespace ElraNex.Core.Help;

/// <summary>
/// An image of the manual: <c>![AltText](FileName "Caption")</c>. <c>FileName</c> is relative to the
/// manual's folder; the caption is indexed with the section text.
/// </summary>
public sealed record ManualImage(string FileName, string Caption, string AltText);
