namespace EvnoTro.FMMedia
{
    public static partial class FMMediaCoreJS 
    {
        /// <summary>
        /// Emits a statement that stores a new encoder in fmjpegEncoderArray at slot inputLabel,
        /// replacing any encoder already there without closing it. fmjpeg_core_InitJS has to run
        /// first so the array exists.
        /// </summary>
        public static string fmjpegEncoderCreateJS(ushort inputLabel)
        {
            return $"fmjpegEncoderArray[{inputLabel}] = new FMJPEGEncoder(ModuleLibfmmedia);";
        }

        /// <summary>
        /// Emits the decoder counterpart. It writes into fmjpegDecoderArray at inputLabel and
        /// relies on ModuleLibfmmedia already being defined when the snippet runs.
        /// </summary>
        public static string fmjpegDecoderCreateJS(ushort inputLabel)
        {
            return $"fmjpegDecoderArray[{inputLabel}] = new FMJPEGDecoder(ModuleLibfmmedia);";
        }

        /// <summary>
        /// Each encoder keeps one YUV input buffer sized width*height*3/2 bytes (4:2:0 layout; for
        /// example, 640x480 gives 460800 bytes) and one JPEG output buffer sized
        /// (width+15)*(height+15)*6+2048 bytes, room for the largest JPEG of that frame: whole
        /// 16-pixel blocks, at most six bytes a pixel, and the headers. Encode reallocates both only
        /// when the size changes. The array it returns is a view into the
        /// module heap, so it is overwritten by the next Encode and must be copied if it is kept.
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

                this.width = 2;
                this.height = 2;
                this.yuvPtr = this.module._malloc(this.width * this.height * 3 / 2);
                this.jpegPtr = this.module._malloc((this.width + 15) * (this.height + 15) * 6 + 2048);
            }

            Encode(yuvArray, width, height, quality, enableOptimize)
            {
                if (this.width !== width || this.height !== height)
                {
                    this.width = width;
                    this.height = height;

                    this.module._free(this.yuvPtr);
                    this.yuvPtr = this.module._malloc(this.width * this.height * 3 / 2);

                    this.module._free(this.jpegPtr);
                    this.jpegPtr = this.module._malloc((this.width + 15) * (this.height + 15) * 6 + 2048);
                }

                this.module.HEAPU8.set(yuvArray, this.yuvPtr);

                const _size = this.module._fmjpeg_encoder_encode(
                    this.encoder,
                    this.yuvPtr,
                    width,
                    height,
                    quality,
                    enableOptimize,
                    this.jpegPtr
                );
                if (_size < 0) return null;

                return new Uint8Array(this.module.HEAPU8.buffer, this.jpegPtr, _size);
            }

            Close()
            {
                if (this.encoder) { this.module._fmjpeg_encoder_close(this.encoder); this.encoder = null; }
                if (this.jpegPtr) { this.module._free(this.jpegPtr); this.jpegPtr = null; }
                if (this.yuvPtr) { this.module._free(this.yuvPtr); this.yuvPtr = null; }
            }
        }
        ";

        /// <summary>
        /// The JPEG input buffer only grows, to the largest input seen so far, starting at 8 bytes.
        /// The YUV buffer only grows to the size fmjpeg_decoder_getYUVSize reports. GetWidth and
        /// GetHeight return the cached size, which every Decode refreshes. The returned
        /// array is a view into the heap and stays valid only until the next Decode or Close.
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

                this.jpegSize = 8;
                this.jpegPtr = this.module._malloc(this.jpegSize);

                this.yuvSize = this.width * this.height * 3 / 2;
                this.yuvPtr = this.module._malloc(this.yuvSize);
            }

            GetWidth()
            {
                //return this.module._fmjpeg_decoder_getWidth(this.decoder);
                return this.width;
            }

            GetHeight()
            {
                //return this.module._fmjpeg_decoder_getHeight(this.decoder);
                return this.height;
            }

            Decode(jpegArray)
            {
                if(this.jpegSize < jpegArray.length)
                {
                    this.jpegSize = jpegArray.length;
                    this.module._free(this.jpegPtr);
                    this.jpegPtr = this.module._malloc(this.jpegSize);
                }

                this.module.HEAPU8.set(jpegArray, this.jpegPtr);

                const _yuvBufferSize = this.module._fmjpeg_decoder_getYUVSize(this.decoder, this.jpegPtr, jpegArray.length);
                this.width = this.module._fmjpeg_decoder_getWidth(this.decoder);
                this.height = this.module._fmjpeg_decoder_getHeight(this.decoder);
                if(this.yuvSize < _yuvBufferSize)
                {
                    this.yuvSize = _yuvBufferSize;
                    this.module._free(this.yuvPtr);
                    this.yuvPtr = this.module._malloc(this.yuvSize);
                }

                const _size = this.module._fmjpeg_decoder_decode(this.decoder, this.jpegPtr, jpegArray.length, this.yuvPtr, this.yuvSize);
                if (_size < 0) return null;
                return new Uint8Array(this.module.HEAPU8.buffer, this.yuvPtr, _size);
            }

            Close()
            {
                if (this.decoder) { this.module._fmjpeg_decoder_close(this.decoder); this.decoder = null; }
                if (this.jpegPtr) { this.module._free(this.jpegPtr); this.jpegPtr = null; }
                if (this.yuvPtr) { this.module._free(this.yuvPtr); this.yuvPtr = null; }
            }
        }
        ";

        /// <summary>
        /// Declares the instance arrays that the Create snippets index by label. It must be
        /// evaluated before any of those snippets.
        /// </summary>
        public static string fmjpeg_core_InitJS =
@"
let fmjpegEncoderArray = [];
let fmjpegDecoderArray = [];

";

    }
}
