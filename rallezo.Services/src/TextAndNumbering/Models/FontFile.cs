/*
 * Pairs raw font data with the index of one face inside it.
 */
using Avalonia.Platform;

namespace rallezo.Services.TextAndNumbering.Models;

public record FontFile(byte[] Data, int FaceIndex);
