/*
 * Holds the WebGL variant of the VP8 JavaScript: helpers that emit statements constructing
 * FMVP8Encoder and FMVP8Decoder at a label in a global array, the class definitions, and the
 * declarations of those arrays. The init and class strings must be evaluated before any create
 * statement. The frame size is fixed when each object is constructed.
 */
namespace EvnoTro.FMMedia
{
    public static class FMVPXCorePlatformWebGLJS
    {
        /// <summary>
        /// Every setting is interpolated as a decimal literal in the constructor's parameter order.
        /// </summary>
        public static string fmvpxEncoderCreateJS(ushort inputLabel, int inputWidth, int inputHeight, int inputFramerate, int inputBitrate, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount)
        {
            return $"fmvpxEncoderArray[{inputLabel}] = new FMVP8Encoder(ModuleLibfmmedia, {inputWidth}, {inputHeight}, {inputFramerate}, {inputBitrate}, {maxKeyframeInterval}, {motionEstimationLevel}, {encodingPassCount}, {threadCount});";
        }
        /// <summary>
        /// Width and height set the decoder's fixed output buffer size.
        /// </summary>
        public static string fmvpxDecoderCreateJS(ushort inputLabel, int inputWidth, int inputHeight)
        {
            return $"fmvpxDecoderArray[{inputLabel}] = new FMVP8Decoder(ModuleLibfmmedia, {inputWidth}, {inputHeight});";
        }

        /// <summary>
        /// Both heap buffers are width*height*3/2 bytes for the whole life of the encoder; for
        /// example, 640x480 gives 460800, so each yuvArray must match that frame size. Only a
        /// negative native result returns null, and zero returns an empty view.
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

        this.yuvBufferPtr = this.module._malloc(this.width * this.height * 3 / 2);
        this.vp8FramePtr = this.module._malloc(this.width * this.height * 3 / 2);
    }
    
    Encode(yuvArray)
    {
        this.module.HEAPU8.set(yuvArray, this.yuvBufferPtr);
        const _size = this.module._fmvpx_encoder_encode(this.encoder, this.yuvBufferPtr, this.width, this.height, this.vp8FramePtr);

        if (_size < 0) return null;
        return new Uint8Array(this.module.HEAPU8.buffer, this.vp8FramePtr, _size);
    }

    Close()
    {
        this.module._fmvpx_encoder_close(this.encoder);
        this.module._free(this.yuvBufferPtr);
        this.module._free(this.vp8FramePtr);
    }
}
";

        /// <summary>
        /// Decode allocates a heap block exactly as long as the packet, copies the packet in and
        /// frees the block right after the native call, before the result is checked, so the input
        /// never persists. Output goes to a buffer fixed at the constructor's width*height*3/2
        /// bytes, and that size is passed as the limit. GetWidth and GetHeight query the native
        /// decoder on each call instead of caching.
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

        this.yuvBufferSize = this.width * this.height * 3 / 2;
        this.yuvBufferPtr = this.module._malloc(this.yuvBufferSize);
    }

    GetWidth()
    {
        return this.module._fmvpx_decoder_getWidth(this.decoder);
    }
    
    GetHeight()
    {
        return this.module._fmvpx_decoder_getHeight(this.decoder);
    }

    Decode(vp8Array)
    {
        const vp8Ptr = this.module._malloc(vp8Array.length);
        this.module.HEAPU8.set(vp8Array, vp8Ptr);


        const _size = this.module._fmvpx_decoder_decode(this.decoder, vp8Ptr, vp8Array.length, this.yuvBufferPtr, this.yuvBufferSize);
        this.module._free(vp8Ptr);
        if (_size < 0) return null;

        return new Uint8Array(this.module.HEAPU8.buffer, this.yuvBufferPtr, _size);
    }

    Close()
    {
        this.module._fmvpx_decoder_close(this.decoder);
        this.module._free(this.yuvBufferPtr);
        this.module._free(this.decodedYUV);
    }
}
";

        /// <summary>
        /// Declares the arrays the create statements index by label.
        /// </summary>
        public static string fmvpx_core_InitJS =
@"
let fmvpxEncoderArray = [];
let fmvpxDecoderArray = [];

";

    }
}
