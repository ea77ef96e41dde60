/*
 * Runs Opus snippets for both variants with two channels through Variants.Opus. The tests check
 * packet sizes, decoded lengths, loudness, and input too short for a frame.
 */
using System.Linq;
using Xunit;

namespace EvnoTro.FMMedia.Tests
{
    public class OpusTests
    {
        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void EncodesStereoFramesAndDecodesThemBack(string variant)
        {
            // Ten 960-sample stereo frames of one 440 Hz tone on both channels. Phase carries on
            // across frames through f*960+i. Decoded, each frame is 960*2*2 = 3840 bytes. Packets
            // are compared with the 4000 that Variants.Opus passes to Create. Energy is summed
            // from frame 5 on only. slice gives a fresh buffer of exactly the decoded bytes, so
            // the Int16Array starts at the first sample. The RMS ratio must be within 0.25 of 1.
            var output = Variants.Opus(variant, 2, @"
const lines = [];
let inputSquares = 0, outputSquares = 0;
for (let f = 0; f < 10; f++)
{
    const pcm = new Int16Array(960 * 2);
    for (let i = 0; i < 960; i++) pcm[2 * i] = pcm[2 * i + 1] = Math.round(8000 * Math.sin(2 * Math.PI * 440 * (f * 960 + i) / 48000));
    const packet = fmopusEncoderArray[0].Encode(new Uint8Array(pcm.buffer), 960, 16);
    const decoded = packet && fmopusDecoderArray[0].Decode(Uint8Array.from(packet), 960, 960, 16);
    lines.push((packet !== null && packet.length <= 4000) + ' ' + (decoded && decoded.length));
    if (f >= 5 && decoded)
    {
        const samples = new Int16Array(decoded.slice().buffer);
        for (let i = 0; i < samples.length; i++) { inputSquares += pcm[i] * pcm[i]; outputSquares += samples[i] * samples[i]; }
    }
}
console.log(lines.join('\n'));
console.log(Math.abs(Math.sqrt(outputSquares / inputSquares) - 1) < 0.25);
");
            // Carriage returns are removed so the comparison holds with either line ending.
            Assert.Equal(string.Concat(Enumerable.Repeat("true 3840\n", 10)) + "true\n", output.Replace("\r", ""));
        }

        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void PcmShorterThanAFrameEncodesToNull(string variant)
        {
            // 960 bytes hold only 240 stereo 16-bit samples, a quarter of the 960-sample frame.
            var output = Variants.Opus(variant, 2, "console.log(fmopusEncoderArray[0].Encode(new Uint8Array(960), 960, 16));");
            Assert.Equal("null", output.Trim());
        }
    }
}
