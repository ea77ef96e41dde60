/*
 * Produces JavaScript source for VP8 video encoding and decoding through ModuleLibfmmedia. The
 * helpers emit statements that build an FMVP8Encoder or FMVP8Decoder with the given frame size and
 * settings and store it at a label in a global array, which the init string declares. The class
 * strings define those classes and must be evaluated first. The encoder's buffers are fixed at
 * construction, while the decoder grows its input buffer on demand.
 */
namespace EvnoTro.FMMedia
{
    public static partial class FMMediaCoreJS
    {
        /// <summary>
        /// Arguments follow the constructor order, each as a decimal literal: width, height,
        /// framerate, bitrate, maxKeyframeInterval, motionEstimationLevel, encodingPassCount,
        /// threadCount.
        /// </summary>
        public static string fmvpxEncoderCreateJS(ushort inputLabel, int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount)
        {
            return $"fmvpxEncoderArray[{inputLabel}] = new FMVP8Encoder(ModuleLibfmmedia, {inputWidth}, {inputHeight}, {inputFramerate}, {inputBitrate}, {maxKeyframeInterval}, {motionEstimationLevel}, {encodingPassCount}, {threadCount});";
        }

        public static string fmvpxDecoderCreateJS(ushort inputLabel, int inputWidth, int inputHeight)
        {
            return $"fmvpxDecoderArray[{inputLabel}] = new FMVP8Decoder(ModuleLibfmmedia, {inputWidth}, {inputHeight});";
        }


        /// <summary>
        /// All encoder settings go to fmvpx_encoder_create, and open takes only the handle. Both
        /// buffers are width*height*3/2 bytes and are never resized; for example, 320x240 gives
        /// 115200 bytes each, so every yuvArray must be a frame of the constructor's size. A
        /// negative size gives null and zero gives an empty view. The view aliases vp8Ptr and is
        /// overwritten by the next Encode.
        /// </summary>
        public static string fmvpxEncoderJS =
@"
class FMVP8Encoder
{
    constructor(module, width, height, fps, bitrate, maxKeyframeInterval, motionEstimationLevel, encodingPassCount, threadCount)
    {
        this.width = width;
        this.height = height;
        this.fps = fps;
        this.bitrate = bitrate;

        this.module = module;
        this.encoder = module._fmvpx_encoder_create(this.width, this.height, this.fps, this.bitrate, maxKeyframeInterval, motionEstimationLevel, encodingPassCount, threadCount);
        this.result = module._fmvpx_encoder_open(this.encoder);

        this.yuvPtr = this.module._malloc(this.width * this.height * 3 / 2);
        this.vp8Ptr = this.module._malloc(this.width * this.height * 3 / 2);
    }
    
    Encode(yuvArray)
    {
        this.module.HEAPU8.set(yuvArray, this.yuvPtr);
        const _size = this.module._fmvpx_encoder_encode(this.encoder, this.yuvPtr, this.width, this.height, this.vp8Ptr);

        if (_size < 0) return null;
        return new Uint8Array(this.module.HEAPU8.buffer, this.vp8Ptr, _size);
    }

    Close()
    {
        if (this.encoder) { this.module._fmvpx_encoder_close(this.encoder); this.encoder = null; }
        if (this.vp8Ptr) { this.module._free(this.vp8Ptr); this.vp8Ptr = null; }
        if (this.yuvPtr) { this.module._free(this.yuvPtr); this.yuvPtr = null; }
    }
}
";

        /// <summary>
        /// The input buffer starts at 8 bytes and grows to the longest packet seen. The output
        /// buffer stays at the constructor's width*height*3/2 bytes, and that size is passed to the
        /// native decode as its limit. Width and height are read from the native decoder only after
        /// a decode that does not fail, so GetWidth and GetHeight return the constructor values
        /// until then.
        /// </summary>
        public static string fmvpxDecoderJS =
@"
class FMVP8Decoder
{
    constructor(module, width, height)
    {
        this.width = width;
        this.height = height;

        this.module = module;
        this.decoder = module._fmvpx_decoder_create(width, height, 1);
        this.result = module._fmvpx_decoder_open(this.decoder);

        this.vp8Size = 8;
        this.vp8Ptr = this.module._malloc(this.vp8Size);

        this.yuvSize = this.width * this.height * 3 / 2;
        this.yuvPtr = this.module._malloc(this.yuvSize);
    }

    GetWidth()
    {
        //return this.module._fmvpx_decoder_getWidth(this.decoder);
        return this.width;
    }
    
    GetHeight()
    {
        //return this.module._fmvpx_decoder_getHeight(this.decoder);
        return this.height;
    }

    Decode(vp8Array)
    {
        if (this.vp8Size < vp8Array.length)
        {
            this.vp8Size = vp8Array.length;
            this.module._free(this.vp8Ptr);
            this.vp8Ptr = this.module._malloc(this.vp8Size);
        }

        this.module.HEAPU8.set(vp8Array, this.vp8Ptr);
        const _size = this.module._fmvpx_decoder_decode(this.decoder, this.vp8Ptr, vp8Array.length, this.yuvPtr, this.yuvSize);
        if (_size < 0) return null;

        this.width = this.module._fmvpx_decoder_getWidth(this.decoder);
        this.height = this.module._fmvpx_decoder_getHeight(this.decoder);

        return new Uint8Array(this.module.HEAPU8.buffer, this.yuvPtr, _size);
    }

    Close()
    {
        if (this.decoder) { this.module._fmvpx_decoder_close(this.decoder); this.decoder = null; }
        if (this.vp8Ptr) { this.module._free(this.vp8Ptr); this.vp8Ptr = null; }
        if (this.yuvPtr) { this.module._free(this.yuvPtr); this.yuvPtr = null; }
    }
}
";

        /// <summary>
        /// Declares the arrays the create statements assign into.
        /// </summary>
        public static string fmvpx_core_InitJS =
@"
let fmvpxEncoderArray = [];
let fmvpxDecoderArray = [];

";

    }
}
