/*
 * Nested enums for this partial MainViewController: three list display modes, and three rename
 * modes named Video, Image and All.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using IxriTor.DOUGA.Data;
using IxriTor.DOUGA.Core;
using System;
using System.Collections.Generic;



using Object = UnityEngine.Object;
using Button = UnityEngine.UIElements.Button;


namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        public enum ListViewMode { List, SmallThumbnail, LargeThumbnail }
        public enum RenameMode { Video, Image, All }
    }
}
