using System;

namespace Sellelix.Core;

/// <summary>
/// Single encoded video frame: the encoded bytes, whether it is a key frame,
/// and its timestamp in the stream.
/// </summary>
public sealed record H264EncodedFrame(byte[] Data, bool IsKeyFrame, TimeSpan Timestamp);
