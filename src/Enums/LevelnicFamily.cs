namespace Talrovel.Enums;

/// <summary>
/// Levelnic の機種。Config holds the model name with '-' (DL-m4), matched here after replacing
/// '-' with '_'.
/// </summary>
public enum LevelnicFamily
{
    DL_mini,
    DL_m4,
    DL_m4M,
    DL_m5,
    DL_m5W,
    DL_mXY,
    DL_S2W,
    DL_S3,
    DL_S3L,
    DL_S4W,
    DL_SXY,
}
