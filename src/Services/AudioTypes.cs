/*
 * Immutable value records passed between the audio services and their callers. An omitted
 * ContainerId defaults to Guid.Empty.
 */
using System;

namespace AirFlyout.Services;

public sealed record AudioDeviceInfo(
    string Id,
    string ShortName,
    string DetailName,
    bool IsDefault,
    AudioDeviceKind Kind,
    Guid ContainerId = default);

public sealed record AppAudioSessionInfo(
    string AppKey,
    string DisplayName,
    int VolumePercent,
    bool IsMuted);

public readonly record struct MicState(bool Available, bool IsMuted);

/// <summary>
/// VolumeController always produces a Percent clamped to 0–100.
/// </summary>
public sealed record AudioState(int Percent, bool IsMuted, string DeviceName, Guid ContainerId = default);
