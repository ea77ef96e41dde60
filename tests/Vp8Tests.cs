/*
 * Runs VP8 snippets of both variants through Variants.Vp8. One test round-trips five shifted
 * frames and reads the keyframe start code. The other checks that data which is not VP8 decodes to
 * null and that a repeated Decode leaves malloc handing back the same address.
 */
using System.Linq;
using Xunit;

namespace EvnoTro.FMMedia.Tests
{
    public class Vp8Tests
    {
        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void EncodesMovingFramesAndDecodesThemBack(string variant)
        {
            // Frame f is the gradient shifted by f pixels. On a keyframe, bytes 3 to 5 are the VP8
            // start code 9d 01 2a after the 3-byte frame tag.
            var output = Variants.Vp8(variant, @"
const lines = [];
for (let f = 0; f < 5; f++)
{
    const yuv = frame(64, 48, f);
    const vp8 = Uint8Array.from(fmvpxEncoderArray[0].Encode(yuv));
    const decoded = fmvpxDecoderArray[0].Decode(vp8);
    const keyframe = vp8[3] === 0x9d && vp8[4] === 0x01 && vp8[5] === 0x2a;
    lines.push([vp8.length > 0, keyframe, decoded && decoded.length, fmvpxDecoderArray[0].GetWidth(), fmvpxDecoderArray[0].GetHeight(),
        decoded !== null && meanYDifference(yuv, decoded, 64, 48) < 3].join(' '));
}
console.log(lines.join('\n'));
");
            // Only the first frame is expected to be a keyframe. Every frame must decode to 4608
            // bytes at 64x48 with a mean Y difference under 3.
            Assert.Equal("true true 4608 64 48 true\n" + string.Concat(Enumerable.Repeat("true false 4608 64 48 true\n", 4)), output.Replace("\r", ""));
        }

        [Theory]
        [MemberData(nameof(Variants.Names), MemberType = typeof(Variants))]
        public void DataThatIsNotVp8DecodesToNullAndLeavesNoBlockBehind(string variant)
        {
            // The first Decode may grow a kept buffer; a block freed again is handed out once more at the same address.
            var output = Variants.Vp8(variant, @"
const data = Uint8Array.from([1, 2, 3, 4, 5, 6, 7, 8, 9, 10]);
const probe = () => { const ptr = ModuleLibfmmedia._malloc(data.length); ModuleLibfmmedia._free(ptr); return ptr; };
const result = fmvpxDecoderArray[0].Decode(data);
const before = probe();
fmvpxDecoderArray[0].Decode(data);
console.log(result, probe() === before);
");
            // The probe allocates and frees a 10-byte block. Getting the same address after the
            // second Decode as before it means that Decode freed what it allocated.
            Assert.Equal("null true", output.Trim());
        }
    }
}
