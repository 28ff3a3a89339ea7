/*
 * Holds one lyric word: its text and its time in seconds.
 */
namespace AirFlyout.Services;

public readonly record struct LyricWord(double TimeSeconds, string Text);
