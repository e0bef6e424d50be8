/*
 * Five chat channel values stored as byte codes 0 to 4.
 */
namespace Valberex.Core
{
    public enum ChatChannel : byte { Zone = 0, Alliance = 1, Party = 2, Whisper = 3, Clan = 4 }
}
