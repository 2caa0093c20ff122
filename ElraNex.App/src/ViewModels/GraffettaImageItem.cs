/*
 * Pairs a bitmap image with its caption as one record value.
 */
using Avalonia.Media.Imaging;

namespace ElraNex.App.ViewModels;

public sealed record GraffettaImageItem(Bitmap Image, string Caption);
