namespace ElraNex.Core.Ocr;

/// <summary>Asks the user whether a download may start; false declines it.</summary>
public delegate Task<bool> OcrDownloadConsentAsync(OllamaDownloadNeed need);
