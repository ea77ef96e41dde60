// Stand-in for the libfmmedia WebAssembly module that a page loads as ModuleLibfmmedia. It is not
// the real module: it gives the snippets a fixed 64 MiB heap with _malloc and _free, and the
// _fmjpeg_*, _fmopus_* and _fmvpx_* functions, which hand the codec work to the npm packages
// jpeg-js, opusscript and @vkontakte/libvpx.
'use strict';

const fs = require('fs');
const jpeg = require('jpeg-js');
const OpusScript = require('opusscript');
const libvpx = require('@vkontakte/libvpx');

const HEAP_SIZE = 64 * 1024 * 1024;

function clip(value)
{
    return value < 0 ? 0 : value > 255 ? 255 : Math.round(value);
}

function i420Size(width, height)
{
    return width * height + 2 * ((width + 1) >> 1) * ((height + 1) >> 1);
}

// I420 to RGBA, BT.601 full range as JFIF uses.
function i420ToRgba(yuv, width, height, rgba = new Uint8Array(width * height * 4))
{
    const chromaWidth = (width + 1) >> 1;
    const uOffset = width * height;
    const vOffset = uOffset + chromaWidth * ((height + 1) >> 1);
    for (let y = 0; y < height; y++)
    {
        for (let x = 0; x < width; x++)
        {
            const chroma = (y >> 1) * chromaWidth + (x >> 1);
            const luma = yuv[y * width + x];
            const u = yuv[uOffset + chroma] - 128;
            const v = yuv[vOffset + chroma] - 128;
            const i = (y * width + x) * 4;
            rgba[i] = clip(luma + 1.402 * v);
            rgba[i + 1] = clip(luma - 0.344136 * u - 0.714136 * v);
            rgba[i + 2] = clip(luma + 1.772 * u);
            rgba[i + 3] = 255;
        }
    }
    return rgba;
}

// RGBA to I420, U and V averaged over each 2x2 block.
function rgbaToI420(rgba, width, height)
{
    const chromaWidth = (width + 1) >> 1;
    const chromaHeight = (height + 1) >> 1;
    const uOffset = width * height;
    const vOffset = uOffset + chromaWidth * chromaHeight;
    const yuv = new Uint8Array(i420Size(width, height));
    for (let cy = 0; cy < chromaHeight; cy++)
    {
        for (let cx = 0; cx < chromaWidth; cx++)
        {
            let u = 0, v = 0, count = 0;
            for (let y = cy * 2; y < Math.min(cy * 2 + 2, height); y++)
            {
                for (let x = cx * 2; x < Math.min(cx * 2 + 2, width); x++)
                {
                    const i = (y * width + x) * 4;
                    const r = rgba[i], g = rgba[i + 1], b = rgba[i + 2];
                    yuv[y * width + x] = clip(0.299 * r + 0.587 * g + 0.114 * b);
                    u += -0.168736 * r - 0.331264 * g + 0.5 * b + 128;
                    v += 0.5 * r - 0.418688 * g - 0.081312 * b + 128;
                    count++;
                }
            }
            yuv[uOffset + cy * chromaWidth + cx] = clip(u / count);
            yuv[vOffset + cy * chromaWidth + cx] = clip(v / count);
        }
    }
    return yuv;
}

async function createModule()
{
    const vpx = await libvpx({ wasmBinary: fs.readFileSync(require.resolve('@vkontakte/libvpx/dist/libvpx.wasm')) });

    const HEAPU8 = new Uint8Array(new ArrayBuffer(HEAP_SIZE));
    const freeBlocks = [{ ptr: 8, size: HEAP_SIZE - 8 }];
    const blockSizes = new Map();
    const rounded = size => Math.max(8, Math.ceil(size / 8) * 8);

    function _malloc(size)
    {
        const need = rounded(size);
        const index = freeBlocks.findIndex(block => block.size >= need);
        if (!(size >= 0) || index < 0) return 0;
        const block = freeBlocks[index];
        const ptr = block.ptr;
        block.ptr += need;
        block.size -= need;
        if (block.size === 0) freeBlocks.splice(index, 1);
        blockSizes.set(ptr, size);
        return ptr;
    }

    function _free(ptr)
    {
        if (!blockSizes.has(ptr)) return;
        const block = { ptr, size: rounded(blockSizes.get(ptr)) };
        blockSizes.delete(ptr);
        let index = freeBlocks.findIndex(free => free.ptr > ptr);
        if (index < 0) index = freeBlocks.length;
        freeBlocks.splice(index, 0, block);
        const next = freeBlocks[index + 1];
        if (next && block.ptr + block.size === next.ptr)
        {
            block.size += next.size;
            freeBlocks.splice(index + 1, 1);
        }
        const previous = freeBlocks[index - 1];
        if (previous && previous.ptr + previous.size === block.ptr)
        {
            previous.size += block.size;
            freeBlocks.splice(index, 1);
        }
    }

    // The bytes that the block at ptr holds: 0 where no block starts.
    const capacity = ptr => blockSizes.get(ptr) || 0;

    // Writes bytes at ptr, never past the block there (nor past limit): their length, or -1.
    function write(ptr, bytes, limit = Infinity)
    {
        if (bytes.length > Math.min(capacity(ptr), limit)) return -1;
        HEAPU8.set(bytes, ptr);
        return bytes.length;
    }

    const handles = new Map();
    let nextHandle = 1;

    function create(state)
    {
        handles.set(nextHandle, state);
        return nextHandle++;
    }

    function close(handle, release)
    {
        const state = handles.get(handle);
        if (state && release) release(state);
        handles.delete(handle);
    }

    function decodeJpeg(ptr, length)
    {
        try
        {
            return jpeg.decode(HEAPU8.subarray(ptr, ptr + length), { useTArray: true, formatAsRGBA: true });
        }
        catch (error)
        {
            return null;
        }
    }

    function openOpus(handle, samplerate, channels, streamMode)
    {
        const state = handles.get(handle);
        if (!state) return -1;
        try
        {
            state.opus = new OpusScript(samplerate, channels, streamMode);
        }
        catch (error)
        {
            return -1;
        }
        state.channels = channels;
        return 0;
    }

    function openVpx(handle, Codec)
    {
        const state = handles.get(handle);
        if (!state) return -1;
        const vpxCodec = new Codec();
        if (!vpxCodec.init(vpx.VpxType.VP8))
        {
            vpxCodec.delete();
            return -1;
        }
        state.vpx = vpxCodec;
        return 0;
    }

    const deleteOpus = state => state.opus && state.opus.delete();
    const deleteVpx = state => state.vpx && state.vpx.delete();

    return {
        HEAPU8,
        _malloc,
        _free,

        _fmjpeg_encoder_create: () => create({}),
        _fmjpeg_encoder_open: encoder => handles.has(encoder) ? 0 : -1,
        _fmjpeg_encoder_close: encoder => close(encoder),
        // jpeg-js has no Huffman optimisation, so enableOptimize changes nothing.
        _fmjpeg_encoder_encode(encoder, yuvPtr, width, height, quality, enableOptimize, jpegPtr)
        {
            if (!handles.has(encoder)) return -1;
            const rgba = i420ToRgba(HEAPU8.subarray(yuvPtr, yuvPtr + i420Size(width, height)), width, height);
            return write(jpegPtr, jpeg.encode({ data: rgba, width, height }, quality).data);
        },

        _fmjpeg_decoder_create: () => create({ width: 0, height: 0 }),
        _fmjpeg_decoder_open: decoder => handles.has(decoder) ? 0 : -1,
        _fmjpeg_decoder_close: decoder => close(decoder),
        _fmjpeg_decoder_getYUVSize(decoder, jpegPtr, jpegLength)
        {
            const state = handles.get(decoder);
            const image = state && decodeJpeg(jpegPtr, jpegLength);
            if (!image) return -1;
            state.width = image.width;
            state.height = image.height;
            return image.width * image.height * 3 / 2;
        },
        _fmjpeg_decoder_getWidth: decoder => handles.get(decoder).width,
        _fmjpeg_decoder_getHeight: decoder => handles.get(decoder).height,
        _fmjpeg_decoder_decode(decoder, jpegPtr, jpegLength, yuvPtr, yuvSize)
        {
            const image = handles.has(decoder) && decodeJpeg(jpegPtr, jpegLength);
            if (!image) return -1;
            return write(yuvPtr, rgbaToI420(image.data, image.width, image.height), yuvSize);
        },

        _fmopus_encoder_create: () => create({}),
        _fmopus_encoder_open(encoder, samplerate, channels, streamMode, maxPacketSize)
        {
            const result = openOpus(encoder, samplerate, channels, streamMode);
            if (result === 0) handles.get(encoder).maxPacketSize = maxPacketSize;
            return result;
        },
        _fmopus_encoder_close: encoder => close(encoder, deleteOpus),
        _fmopus_encoder_encode(encoder, pcmPtr, pcmLength, opusPtr, frameSize, pcmBitDepth)
        {
            const state = handles.get(encoder);
            if (!state || !state.opus || pcmBitDepth !== 16) return -1;
            const frameBytes = frameSize * state.channels * 2;
            if (pcmLength < frameBytes) return -1;
            let packet;
            try
            {
                packet = state.opus.encode(HEAPU8.subarray(pcmPtr, pcmPtr + frameBytes), frameSize);
            }
            catch (error)
            {
                return -1;
            }
            return write(opusPtr, packet, state.maxPacketSize);
        },

        _fmopus_decoder_create: () => create({}),
        _fmopus_decoder_open: (decoder, samplerate, channels) => openOpus(decoder, samplerate, channels),
        _fmopus_decoder_close: decoder => close(decoder, deleteOpus),
        _fmopus_decoder_decode(decoder, opusPtr, opusLength, pcmPtr, frameSize, pcmBitDepth)
        {
            const state = handles.get(decoder);
            if (!state || !state.opus || pcmBitDepth !== 16) return -1;
            let pcm;
            try
            {
                pcm = state.opus.decode(HEAPU8.subarray(opusPtr, opusPtr + opusLength));
            }
            catch (error)
            {
                return -1;
            }
            const sampleBytes = state.channels * 2;
            const samples = Math.min(pcm.length / sampleBytes, frameSize, Math.floor(capacity(pcmPtr) / sampleBytes));
            HEAPU8.set(pcm.subarray(0, samples * sampleBytes), pcmPtr);
            return samples;
        },

        _fmvpx_encoder_create: (width, height, fps, bitrate, maxKeyframeInterval, motionEstimationLevel, encodingPassCount, threadCount) =>
            create({ width, height, fps, bitrate, maxKeyframeInterval, motionEstimationLevel, encodingPassCount, threadCount, frameCount: 0 }),
        _fmvpx_encoder_open(encoder)
        {
            const result = openVpx(encoder, vpx.VpxEncoder);
            if (result !== 0) return result;
            const state = handles.get(encoder);
            state.vpx.setTargetBitrate(state.bitrate);
            state.image = state.vpx.allocateImage(state.width, state.height);
            return 0;
        },
        _fmvpx_encoder_close: encoder => close(encoder, deleteVpx),
        // The package has no setting for motion estimation, passes or threads: they are kept and change nothing.
        _fmvpx_encoder_encode(encoder, yuvPtr, width, height, vp8Ptr)
        {
            const state = handles.get(encoder);
            if (!state || !state.vpx) return -1;
            i420ToRgba(HEAPU8.subarray(yuvPtr, yuvPtr + i420Size(width, height)), width, height, state.image);
            const frame = state.frameCount++;
            const keyframe = state.maxKeyframeInterval > 0 ? frame % state.maxKeyframeInterval === 0 : frame === 0;
            if (!state.vpx.encode(Math.round(frame * 1000 / state.fps), Math.round(1000 / state.fps), keyframe)) return -1;
            const packets = [];
            for (let packet = state.vpx.readFrame(); packet && packet.length; packet = state.vpx.readFrame())
            {
                packets.push(Uint8Array.from(packet));
            }
            return write(vp8Ptr, Buffer.concat(packets));
        },

        _fmvpx_decoder_create: (width, height, threadCount) => create({ width, height, threadCount }),
        _fmvpx_decoder_open: decoder => openVpx(decoder, vpx.VpxDecoder),
        _fmvpx_decoder_close: decoder => close(decoder, deleteVpx),
        _fmvpx_decoder_getWidth: decoder => handles.get(decoder).width,
        _fmvpx_decoder_getHeight: decoder => handles.get(decoder).height,
        _fmvpx_decoder_decode(decoder, vp8Ptr, vp8Length, yuvPtr, yuvSize)
        {
            const state = handles.get(decoder);
            if (!state || !state.vpx) return -1;
            state.vpx.allocateBuffer(vp8Length).set(HEAPU8.subarray(vp8Ptr, vp8Ptr + vp8Length));
            if (!state.vpx.decode()) return -1;
            let image = null;
            while (state.vpx.nextImage())
            {
                image = { width: state.vpx.getImageWidth(), height: state.vpx.getImageHeight(), data: Uint8Array.from(state.vpx.getImageBuffer()) };
            }
            if (!image) return -1;
            const size = write(yuvPtr, rgbaToI420(image.data, image.width, image.height), yuvSize);
            if (size < 0) return -1;
            state.width = image.width;
            state.height = image.height;
            return size;
        },
    };
}

module.exports = createModule;
