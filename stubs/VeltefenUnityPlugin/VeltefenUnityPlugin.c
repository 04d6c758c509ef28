/* Stand-in for the native texture plug-in VeltefenUnityPlugin: registered textures are plain pixel memory
   (see the engine stand-in's Texture2D), JPEGs are decoded with libjpeg-turbo into each slot's own buffer,
   and the render event copies those buffers into the textures, as the GPU upload would. */
#include <pthread.h>
#include <setjmp.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <jpeglib.h>

#define MAX_TEXTURES 64

typedef struct
{
    unsigned char *texture; /* the engine's pixel memory, RGBA */
    unsigned char *decoded; /* the last JPEG decoded into this slot, RGBA */
    int width;
    int height;
} Slot;

static Slot slots[MAX_TEXTURES];
static pthread_mutex_t slotsLock = PTHREAD_MUTEX_INITIALIZER;

typedef struct
{
    struct jpeg_error_mgr manager;
    jmp_buf failed;
} JpegError;

static void OnJpegError(j_common_ptr info)
{
    longjmp(((JpegError *)info->err)->failed, 1);
}

int RegisterTextureFromUnity(void *texturePtr, int textureWidth, int textureHeight)
{
    int index = -1;
    pthread_mutex_lock(&slotsLock);
    for (int i = 0; i < MAX_TEXTURES && index == -1; i++)
    {
        if (slots[i].texture == NULL)
        {
            slots[i].texture = texturePtr;
            slots[i].decoded = calloc((size_t)textureWidth * textureHeight, 4);
            slots[i].width = textureWidth;
            slots[i].height = textureHeight;
            index = i;
        }
    }
    pthread_mutex_unlock(&slotsLock);
    return index;
}

void UnregisterTextureFromUnity(int textureIndex)
{
    if (textureIndex < 0 || textureIndex >= MAX_TEXTURES)
        return;
    pthread_mutex_lock(&slotsLock);
    free(slots[textureIndex].decoded);
    memset(&slots[textureIndex], 0, sizeof(Slot));
    pthread_mutex_unlock(&slotsLock);
}

/* decodes the JPEG to RGBA into the slot's buffer; returns 1, or 0 when it can't */
int LoadCompressedTextureAtIndex(const unsigned char *compressedImage, unsigned long long size,
                                 unsigned long long decompressedSize, int textureIndex)
{
    if (textureIndex < 0 || textureIndex >= MAX_TEXTURES || slots[textureIndex].texture == NULL)
        return 0;
    unsigned char *pixels = malloc(decompressedSize);
    struct jpeg_decompress_struct info;
    JpegError error;
    info.err = jpeg_std_error(&error.manager);
    error.manager.error_exit = OnJpegError;
    if (setjmp(error.failed))
    {
        jpeg_destroy_decompress(&info);
        free(pixels);
        return 0;
    }
    jpeg_create_decompress(&info);
    jpeg_mem_src(&info, compressedImage, (unsigned long)size);
    jpeg_read_header(&info, TRUE);
    info.out_color_space = JCS_EXT_RGBA;
    jpeg_start_decompress(&info);
    unsigned long long rowSize = (unsigned long long)info.output_width * 4;
    if (rowSize * info.output_height > decompressedSize)
        OnJpegError((j_common_ptr)&info);
    while (info.output_scanline < info.output_height)
    {
        JSAMPROW row = pixels + rowSize * info.output_scanline;
        jpeg_read_scanlines(&info, &row, 1);
    }
    jpeg_finish_decompress(&info);
    jpeg_destroy_decompress(&info);

    pthread_mutex_lock(&slotsLock);
    Slot *slot = &slots[textureIndex];
    if (slot->decoded != NULL)
        memcpy(slot->decoded, pixels, (size_t)slot->width * slot->height * 4 < decompressedSize
                                          ? (size_t)slot->width * slot->height * 4 : decompressedSize);
    pthread_mutex_unlock(&slotsLock);
    free(pixels);
    return 1;
}

static void OnRenderEvent(int eventId)
{
    pthread_mutex_lock(&slotsLock);
    for (int i = 0; i < MAX_TEXTURES; i++)
    {
        if (slots[i].texture != NULL)
            memcpy(slots[i].texture, slots[i].decoded, (size_t)slots[i].width * slots[i].height * 4);
    }
    pthread_mutex_unlock(&slotsLock);
}

void *GetRenderEventFunc(void)
{
    return (void *)OnRenderEvent;
}

/* encodes an RGBA or RGB image (told by its size) to JPEG; returns the JPEG's length, or 0 when it fails or
   doesn't fit the buffer */
int CompressTexture(const unsigned char *uncompressedImage, unsigned long long size, int width, int height,
                    unsigned char *compressedImage, int bufferSize, int jpegQuality)
{
    unsigned long long pixelCount = (unsigned long long)width * height;
    if (pixelCount == 0 || (size != pixelCount * 3 && size != pixelCount * 4))
        return 0;
    int components = (int)(size / pixelCount);
    unsigned char *jpeg = NULL;
    unsigned long jpegSize = 0;
    struct jpeg_compress_struct info;
    JpegError error;
    info.err = jpeg_std_error(&error.manager);
    error.manager.error_exit = OnJpegError;
    if (setjmp(error.failed))
    {
        jpeg_destroy_compress(&info);
        free(jpeg);
        return 0;
    }
    jpeg_create_compress(&info);
    jpeg_mem_dest(&info, &jpeg, &jpegSize);
    info.image_width = width;
    info.image_height = height;
    info.input_components = components;
    info.in_color_space = components == 4 ? JCS_EXT_RGBA : JCS_RGB;
    jpeg_set_defaults(&info);
    jpeg_set_quality(&info, jpegQuality, TRUE);
    jpeg_start_compress(&info, TRUE);
    while (info.next_scanline < info.image_height)
    {
        JSAMPROW row = (JSAMPROW)(uncompressedImage + (size_t)info.next_scanline * width * components);
        jpeg_write_scanlines(&info, &row, 1);
    }
    jpeg_finish_compress(&info);
    jpeg_destroy_compress(&info);

    int length = jpegSize <= (unsigned long)bufferSize ? (int)jpegSize : 0;
    if (length > 0)
        memcpy(compressedImage, jpeg, length);
    free(jpeg);
    return length;
}
