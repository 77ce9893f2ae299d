/*
 * Exception type whose two constructors pass a message, and optionally the causing exception,
 * straight to Exception.
 */
namespace Talrovel.Common.Services
{
    /// <summary>
    /// 想定内エラー表示用の例外
    /// ユーザーの誤操作やハードウェア故障などの回復可能なエラーを示す
    /// 場所の特定が必要な場合は、例外型を作成すること
    /// </summary>
    public class ExpectedException : Exception
    {
        public ExpectedException(string message) : base(message) { }

        public ExpectedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
