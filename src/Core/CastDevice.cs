using System;
using System.Net;

namespace Sellelix.Core;

/// <summary>Устройство Google Cast, обнаруженное в локальной сети.</summary>
public sealed record CastDevice
{
    /// <summary>Идентификатор устройства.</summary>
    public string Id { get; init; } = "";

    /// <summary>Отображаемое имя.</summary>
    public string Name { get; init; } = "";

    /// <summary>Модель устройства.</summary>
    public string? Model { get; init; } = "";

    /// <summary>IPv4-адрес устройства.</summary>
    public IPAddress Address { get; init; } = IPAddress.None;

    /// <summary>Порт CASTV2. По умолчанию 8009.</summary>
    public int Port { get; init; } = 8009;

    /// <summary>Возможности устройства (аудио/видео).</summary>
    public int Capabilities { get; init; }

    /// <summary>Текст состояния устройства.</summary>
    public string? StatusText { get; init; } = "";

    /// <summary>Путь к значку устройства.</summary>
    public string? IconPath { get; init; } = "";

    /// <summary>Время получения последнего сообщения о присутствии.</summary>
    public DateTime LastSeen { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Capabilities 0 means unknown, so both properties report true. Otherwise 0x01 is video and
    /// 0x04 is audio: 5 gives both, 4 gives audio only.
    /// </summary>
    public bool SupportsVideo => (Capabilities & 0x01) != 0 || Capabilities == 0;
    public bool SupportsAudio => (Capabilities & 0x04) != 0 || Capabilities == 0;

    /// <summary>Имя, если задано, иначе модель, иначе адрес устройства.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? (string.IsNullOrWhiteSpace(Model) ? Address.ToString() : Model)
        : Name;

    /// <summary>Подпись под значком устройства: модель и адрес, если модель известна.</summary>
    public string Subtitle => !string.IsNullOrWhiteSpace(Model) && Model != Name
        ? $"{Model} • {Address}"
        : Address.ToString();

    /// <summary>
    /// The port is included so two receivers sharing one address remain distinguishable.
    /// </summary>
    public override string ToString() => $"{DisplayName} ({Address}:{Port})";
}
