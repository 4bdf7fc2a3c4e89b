/*
 * Declares a three-valued option enum and four unsafe delegates for opening, closing, writing and
 * reading a device. The delegates pass the device handle as a void pointer and buffers as byte
 * pointers with UIntPtr sizes.
 */
using System;

namespace ZALNERO.Offline.Enrollment.Services
{
    // --------------------
    // Enums
    public enum fido_opt_t
    {
        /// <summary>
        /// Zero is the enum default, so an uninitialized fido_opt_t reads as FIDO_OPT_OMIT.
        /// </summary>
        FIDO_OPT_OMIT = 0,
        FIDO_OPT_FALSE = 1,
        FIDO_OPT_TRUE = 2
    }

    // --------------------
    // Delegates
    public unsafe delegate void* fido_dev_io_open_t(string id);
    public unsafe delegate void fido_dev_io_close_t(void* device);
    public unsafe delegate int fido_dev_io_write_t(void* device, byte* buffer, UIntPtr size);
    public unsafe delegate int fido_dev_io_read_t(void* device, byte* buffer, UIntPtr size, int wait);

}
