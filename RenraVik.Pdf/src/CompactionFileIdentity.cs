/*
 * Identity of one open file or folder: volume and file index (device and inode on Linux) plus
 * creation and last-write times in ticks. A file replaced at the same path gets a new identity.
 */
namespace RenraVik.Pdf;

public sealed record CompactionFileIdentity(ulong Volume, ulong Index, long Created, long Written);
