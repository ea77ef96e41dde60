/*
 * Generates JavaScript source text for JPEG encoding and decoding on a WebGL page. The two helpers
 * each emit one statement that builds an FMJPEGEncoder or FMJPEGDecoder and stores it in a global
 * array at a numeric label. The string fields carry the class definitions and the declarations of
 * those arrays. The init and class strings have to be evaluated before any create statement runs.
 * Every generated object expects ModuleLibfmmedia in scope, with _malloc, _free, HEAPU8 and the
 * fmjpeg exports.
 */
namespace EvnoTro.FMMedia
{
    public static class FMJPEGCorePlatformWebGLJS
    { 
        /// <summary>
        /// The label is written in decimal, so it ranges from 0 to 65535. The emitted statement
        /// only assigns the slot: an object already stored under that label is not closed, so its
        /// native buffers stay allocated unless Close was called first.
        /// </summary>
        public static string fmjpegEncoderCreateJS(ushort inputLabel)
        {
            return $"fmjpegEncoderArray[{inputLabel}] = new FMJPEGEncoder(ModuleLibfmmedia);";
        }

        /// <summary>
        /// For example, label 3 yields fmjpegDecoderArray[3] = new
        /// FMJPEGDecoder(ModuleLibfmmedia);.
        /// </summary>
        public static string fmjpegDecoderCreateJS(ushort inputLabel)
        {
            return $"fmjpegDecoderArray[{inputLabel}] = new FMJPEGDecoder(ModuleLibfmmedia);";
        }

        /// <summary>
        /// The YUV buffer is sized width*height*3/2 (for example, 2x2 gives 6 bytes) and the JPEG
        /// buffer (width+15)*(height+15)*6+2048, room for the largest JPEG of that frame. Both are
        /// resized whenever the frame size changes. The returned view aliases jpegFramePtr, so it
        /// must be copied before the next Encode. Close has no guard, so calling it twice frees the
        /// same pointers twice.
        /// </summary>
        public static string fmjpegEncoderJS =
@"
class FMJPEGEncoder
{
    constructor(module)
    {
        this.module = module;
        this.encoder = module._fmjpeg_encoder_create();
        this.result = module._fmjpeg_encoder_open(this.encoder);
        this.sizePtr = this.module._malloc(4);
        this.width = 2;
        this.height = 2;
        this.yuvBufferPtr = this.module._malloc(this.width * this.height * 3 / 2);

        
        this.jpegFramePtr = this.module._malloc((this.width + 15) * (this.height + 15) * 6 + 2048);
    }

    Encode(yuvArray, width, height, quality, enableOptimize)
    {
        if (this.width !== width || this.height !== height)
        {
            this.module._free(this.yuvBufferPtr);
            this.width = width;
            this.height = height;
            this.yuvBufferPtr = this.module._malloc(width * height * 3 / 2);

            this.module._free(this.jpegFramePtr);
            this.jpegFramePtr = this.module._malloc((width + 15) * (height + 15) * 6 + 2048);
        }

        this.module.HEAPU8.set(yuvArray, this.yuvBufferPtr);
        const _size = this.module._fmjpeg_encoder_encode(
            this.encoder,
            this.yuvBufferPtr,
            width,
            height,
            quality,
            enableOptimize,
            this.jpegFramePtr
        );
        if (_size < 0) return null;

        return new Uint8Array(this.module.HEAPU8.buffer, this.jpegFramePtr, _size);
    }

    Close()
    {
        this.module._fmjpeg_encoder_close(this.encoder);
        this.module._free(this.yuvBufferPtr);
        this.module._free(this.jpegFramePtr);
    }
}
";

        /// <summary>
        /// Each Decode copies the JPEG into a heap block allocated for that call and frees it
        /// straight after the native decode, so no input buffer survives between calls; a failed
        /// allocation throws. The output size comes from fmjpeg_decoder_getYUVSize before decoding.
        /// The YUV buffer grows to that size when it is larger and never shrinks, starting at 6
        /// bytes for the 2x2 default. A negative result gives null, otherwise a heap view that the
        /// next Decode overwrites. GetWidth and GetHeight ask the native decoder each time.
        /// </summary>
        public static string fmjpegDecoderJS =
@"
class FMJPEGDecoder
{
    constructor(module)
    {
        this.module = module;
        this.decoder = module._fmjpeg_decoder_create();
        this.result = module._fmjpeg_decoder_open(this.decoder);

        this.width = 2;
        this.height = 2;

        this.yuvBufferSize = this.width * this.height * 3 / 2;
        this.yuvBufferPtr = this.module._malloc(this.yuvBufferSize);
    }

    GetWidth()
    {
        return this.module._fmjpeg_decoder_getWidth(this.decoder);
    }
    
    GetHeight()
    {
        return this.module._fmjpeg_decoder_getHeight(this.decoder);
    }

    Decode(jpegArray)
    {
        const jpegPtr = this.module._malloc(jpegArray.length);
        if (!jpegPtr) throw new Error(""Failed to allocate memory for JPEG input buffer."");

        this.module.HEAPU8.set(jpegArray, jpegPtr);

        const _yuvBufferSize = this.module._fmjpeg_decoder_getYUVSize(this.decoder, jpegPtr, jpegArray.length);
        if(this.yuvBufferSize < _yuvBufferSize)
        {
            this.module._free(this.yuvBufferPtr);
            this.yuvBufferSize = _yuvBufferSize;
            this.yuvBufferPtr = this.module._malloc(this.yuvBufferSize);
        }

        const _size = this.module._fmjpeg_decoder_decode(this.decoder, jpegPtr, jpegArray.length, this.yuvBufferPtr, this.yuvBufferSize);
        this.module._free(jpegPtr);
        if (_size < 0) return null;
        return new Uint8Array(this.module.HEAPU8.buffer, this.yuvBufferPtr, _size);
    }

    Close()
    {
        this.module._fmjpeg_decoder_close(this.decoder);
        this.module._free(this.yuvBufferPtr);
        this.module._free(this.decodedYUV);
    }
}
";

        /// <summary>
        /// Declares the label-indexed arrays the create statements write into, so it has to run
        /// before them.
        /// </summary>
        public static string fmjpeg_core_InitJS =
@"
let fmjpegEncoderArray = [];
let fmjpegDecoderArray = [];

";

    }
}
