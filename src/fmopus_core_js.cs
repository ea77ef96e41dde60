/*
 * Produces JavaScript source for Opus audio encoding and decoding through ModuleLibfmmedia. The
 * create helpers emit a statement that builds an FMOPUSEncoder or FMOPUSDecoder with the given
 * settings and stores it at a label in a global array. The class strings define those classes and
 * the init string declares the arrays. The init and class strings must be evaluated before a
 * create statement, and each object keeps native heap buffers until its Close.
 */
namespace EvnoTro.FMMedia
{
    public static partial class FMMediaCoreJS
    {
        /// <summary>
        /// Settings are written as decimal literals in constructor order. For example, label 2 with
        /// 48000, 2, 0 and 4000 gives fmopusEncoderArray[2] = new
        /// FMOPUSEncoder(ModuleLibfmmedia,48000,2,0,4000);. The last value fixes the encoder's
        /// output buffer for its whole life.
        /// </summary>
        public static string fmopusEncoderCreateJS(ushort inputLabel, int inputSamplerate, int inputChannels, int inputStreamMode, int inputMaxPacketSize)
        {
            return $"fmopusEncoderArray[{inputLabel}] = new FMOPUSEncoder(ModuleLibfmmedia,{inputSamplerate},{inputChannels},{inputStreamMode},{inputMaxPacketSize});";
        }

        public static string fmopusDecoderCreateJS(ushort inputLabel, int inputSamplerate, int inputChannels)
        {
            return $"fmopusDecoderArray[{inputLabel}] = new FMOPUSDecoder(ModuleLibfmmedia,{inputSamplerate},{inputChannels});";
        }

        /// <summary>
        /// PCM input is copied byte for byte, so the input buffer is measured in bytes: it starts
        /// at 8 and grows to the longest pcmArray seen, never shrinking. The packet buffer is
        /// allocated once at maxPacketSize bytes. A native length of zero or less gives null;
        /// otherwise the result is a heap view over the packet buffer that the next Encode
        /// overwrites.
        /// </summary>
        public static string fmopusEncoderJS =
@"
class FMOPUSEncoder
{
    constructor(module, samplerate, channels, streamMode, maxPacketSize)
    {
        this.module = module;
        this.samplerate = samplerate;
        this.channels = channels;
        this.maxPacketSize = maxPacketSize;

        this.encoder = this.module._fmopus_encoder_create();
        this.result = this.module._fmopus_encoder_open(this.encoder, samplerate, channels, streamMode, maxPacketSize);

        this.pcmSize = 8;
        this.pcmPtr = this.module._malloc(this.pcmSize);
        this.opusPtr = this.module._malloc(this.maxPacketSize);
    }
    
    Encode(pcmArray, frameSize, pcmBitDepth)
    {
        if(this.pcmSize < pcmArray.length)
        {
            this.pcmSize = pcmArray.length;

            this.module._free(this.pcmPtr);
            this.pcmPtr = this.module._malloc(this.pcmSize);
        }
        this.module.HEAPU8.set(pcmArray, this.pcmPtr);

        const length = this.module._fmopus_encoder_encode(this.encoder, this.pcmPtr, pcmArray.length, this.opusPtr, frameSize, pcmBitDepth);
        if (length <= 0) return null;

        return new Uint8Array(this.module.HEAPU8.buffer, this.opusPtr, length);
    }

    Close()
    {
        if (this.encoder) { this.module._fmopus_encoder_close(this.encoder); this.encoder = null; }
        if (this.pcmPtr) { this.module._free(this.pcmPtr); this.pcmPtr = null; }
        if (this.opusPtr) { this.module._free(this.opusPtr); this.opusPtr = null; }
    }
}
";

        /// <summary>
        /// The PCM buffer needs pcmLength * channels * pcmBitDepth/8 bytes: 960 samples, stereo,
        /// 16-bit gives 960*2*2 = 3840. The returned length applies the same formula to the native
        /// sample count. Both buffers only grow, and a result of zero or less gives null.
        /// </summary>
        public static string fmopusDecoderJS =
@"
class FMOPUSDecoder
{
    constructor(module, samplerate, channels)
    {
        this.module = module;
        this.decoder = module._fmopus_decoder_create();
        this.result = module._fmopus_decoder_open(this.decoder, samplerate, channels);

        this.samplerate = samplerate;
        this.channels = channels;

        this.opusSize = 8;
        this.opusPtr = this.module._malloc(this.opusSize);

        this.pcmSize = 8;
        this.pcmPtr = this.module._malloc(this.pcmSize);
    }

    Decode(opusArray, frameSize, pcmLength, pcmBitDepth)
    {
        if(this.opusSize < opusArray.length)
        {
            this.opusSize = opusArray.length;

            this.module._free(this.opusPtr);
            this.opusPtr = this.module._malloc(this.opusSize);
        }
        this.module.HEAPU8.set(opusArray, this.opusPtr);

        const _bufferSize = pcmLength * this.channels * (pcmBitDepth / 8)
        if(this.pcmSize < _bufferSize)
        {
            this.pcmSize = _bufferSize;

            this.module._free(this.pcmPtr);
            this.pcmPtr = this.module._malloc(this.pcmSize);
        }

        const _sampleLength = this.module._fmopus_decoder_decode(this.decoder, this.opusPtr, opusArray.length, this.pcmPtr, frameSize, pcmBitDepth);
        if (_sampleLength <= 0) return null;

        const _dataLength = _sampleLength * this.channels * (pcmBitDepth / 8);
        return new Uint8Array(this.module.HEAPU8.buffer, this.pcmPtr, _dataLength);
    }

    Close()
    {
        if (this.decoder) { this.module._fmopus_decoder_close(this.decoder); this.decoder = null; }
        if (this.opusPtr) { this.module._free(this.opusPtr); this.opusPtr = null; }
        if (this.pcmPtr) { this.module._free(this.pcmPtr); this.pcmPtr = null; }
    }
}
";

        /// <summary>
        /// These slots are indexed by the labels the create helpers emit.
        /// </summary>
        public static string fmopus_core_InitJS =
@"
let fmopusEncoderArray = [];
let fmopusDecoderArray = [];
";

    }
}
