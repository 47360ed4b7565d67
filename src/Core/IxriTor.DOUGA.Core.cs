/*
 * Declares two shared enums: a two-value language code and four kinds of media.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IxriTor.DOUGA.Core
{
    public enum LangCode
    {
        JP,
        EN
    }

    public enum MediaType
    {
        Video,
        Image,
        Folder,
        Audio // 単体の音声は直接扱わないが、エフェクトが無い場合の変換用に追加しておく
    }
}
