// Stand-in for the OS file-drop hook plug-in: the typed `drop PATH...` command raises OnFilesDropped.
using System;
using UnityEngine;

public class FileDragAndDrop : MonoBehaviour
{
    public static event Action<string[]> OnFilesDropped;

    public static void Drop(string[] paths) => OnFilesDropped?.Invoke(paths);
}
