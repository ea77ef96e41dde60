/*
 * Holds the WebGL variant of the Opus JavaScript: two helpers that emit one construction statement
 * each, the encoder and decoder class definitions, and the declarations of the label-indexed
 * arrays those statements assign to. The init and class strings are evaluated first. Each create
 * statement then makes an object that owns native buffers in ModuleLibfmmedia until Close frees
 * them. Close nulls each field, so a second call does nothing.
 */
namespace EvnoTro.FMMedia
{
    public static class FMOPUSCorePlatformWebGLJS
    {
        /// <summary>
        /// Values are interpolated in the order samplerate, channels, streamMode, maxPacketSize. A
        /// label already in use is simply overwritten in the array.
        /// </summary>
        public static string fmopusEncoderCreateJS(ushort inputLabel, int inputSamplerate, int inputChannels, int inputStreamMode, int inputMaxPacketSize)
        {
            return $"fmopusEncoderArray[{inputLabel}] = new FMOPUSEncoder(ModuleLibfmmedia,{inputSamplerate},{inputChannels},{inputStreamMode},{inputMaxPacketSize});";
        }

        /// <summary>
        /// For example, label 0 with 16000 Hz mono gives fmopusDecoderArray[0] = new
        /// FMOPUSDecoder(ModuleLibfmmedia,16000,1);.
        /// </summary>
        public static string fmopusDecoderCreateJS(ushort inputLabel, int inputSamplerate, int inputChannels)
        {
            return $"fmopusDecoderArray[{inputLabel}] = new FMOPUSDecoder(ModuleLibfmmedia,{inputSamplerate},{inputChannels});";
        }

        /// <summary>
        /// Encode resizes the PCM buffer to pcmArray.length bytes only when the new array is longer
        /// than any before, starting from 8 bytes; the packet buffer stays at maxPacketSize. The
        /// native call gets the byte length together with frameSize and pcmBitDepth. Any result of
        /// zero or less returns null. A positive one returns a view into the heap that must be
        /// copied before the next Encode or Close.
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

        this.pcmBufferSize = 8;
        this.pcmPtr = this.module._malloc(this.pcmBufferSize);
        this.opusPtr = this.module._malloc(this.maxPacketSize);
    }
    
    Encode(pcmArray, frameSize, pcmBitDepth)
    {
        if(this.pcmBufferSize < pcmArray.length)
        {
            this.pcmBufferSize = pcmArray.length;

            this.module._free(this.pcmPtr);
            this.pcmPtr = this.module._malloc(this.pcmBufferSize);
        }
        this.module.HEAPU8.set(pcmArray, this.pcmPtr);

        const length = this.module._fmopus_encoder_encode(this.encoder, this.pcmPtr, pcmArray.length, this.opusPtr, frameSize, pcmBitDepth);
        if (length <= 0) return null;

        return new Uint8Array(this.module.HEAPU8.buffer, this.opusPtr, length);
    }

    Close()
    {
        if (this.encoder) { this.module._fmopus_encoder_close(this.encoder); this.encoder = null }
        if (this.pcmPtr) { this.module._free(this.pcmPtr); this.pcmPtr = null }
        if (this.opusPtr) { this.module._free(this.opusPtr); this.opusPtr = null }
    }
}
";

        /// <summary>
        /// The needed output size is pcmLength * channels * pcmBitDepth/8 bytes; for example, 480
        /// samples of mono 16-bit audio need 960 bytes. The PCM buffer is reallocated only when
        /// that size exceeds its current one. The returned view holds _sampleLength * channels *
        /// pcmBitDepth/8 bytes.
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

        this.pcmBufferSize = 8;
        this.pcmPtr = this.module._malloc(this.pcmBufferSize);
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
        if(this.pcmBufferSize < _bufferSize)
        {
            this.pcmBufferSize = _bufferSize;

            this.module._free(this.pcmPtr);
            this.pcmPtr = this.module._malloc(this.pcmBufferSize);
        }

        const _sampleLength = this.module._fmopus_decoder_decode(this.decoder, this.opusPtr, opusArray.length, this.pcmPtr, frameSize, pcmBitDepth);
        if (_sampleLength <= 0) return null;

        const _dataLength = _sampleLength * this.channels * (pcmBitDepth / 8);
        return new Uint8Array(this.module.HEAPU8.buffer, this.pcmPtr, _dataLength);
    }

    Close()
    {
        if (this.decoder) { this.module._fmopus_decoder_close(this.decoder); this.decoder = null; }
        if (this.opusPtr) { this.module._free(this.opusPtr); this.opusPtr = null }
        if (this.pcmPtr) { this.module._free(this.pcmPtr); this.pcmPtr = null }
    }
}
";

        /// <summary>
        /// Declares the two arrays indexed by label; evaluate this before any create statement.
        /// </summary>
        public static string fmopus_core_InitJS =
@"
let fmopusEncoderArray = [];
let fmopusDecoderArray = [];
";

    }
}
