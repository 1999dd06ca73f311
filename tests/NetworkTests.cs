using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void WireRoundTripKeepsCyrillicNamesAndOptionalVectors()
    {
        using var writer = Wire.Begin(Wire.Msg.HeroIs, 4); // grows past its first guess
        Wire.Write(writer, "Ёжик в тумане");
        Wire.WriteOptional(writer, new Vector3(1f, -2f, 3.5f));
        Wire.WriteOptional(writer, null);
        var bytes = writer.ToArray();
        var reader = new FastBufferReader(bytes, Allocator.Temp);
        Assert.Equal(Wire.Msg.HeroIs, (Wire.Msg)Wire.ReadByte(reader));
        Assert.Equal("Ёжик в тумане", Wire.ReadString(reader));
        Assert.Equal(new Vector3(1f, -2f, 3.5f), Wire.ReadOptionalVector3(reader));
        Assert.Null(Wire.ReadOptionalVector3(reader));

        var cut = new FastBufferReader(bytes, Allocator.Temp, 10);
        Wire.ReadByte(cut);
        Assert.Throws<OverflowException>(() => Wire.ReadString(cut));
    }
}
