/*
 * Defines the bootloader command bytes and the stages of a flash write.
 */
namespace SelsaRa.App.Utils.RemoteFirmware;

/// <summary>
/// Byte-backed, so each command fits in one byte.
/// </summary>
public enum BootloaderCommand : byte
{
    Version = 1,

    Erase = 2,

    Program = 3,

    ReadCrc = 4,

    JumpToProgram = 5,
}

public enum FlashStage
{
    BeforeErase,

    Writing,

    Done,
}
