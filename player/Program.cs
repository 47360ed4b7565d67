// The start: does the host's part of the Unity player and no more. It builds the one scene (a
// GameObject with UIDocument and MainViewController, serialized fields set as the scene sets
// them), registers it for SceneManager, then runs frames on typed commands until quit or the end
// of input.
using System.IO;
using IxriTor.DOUGA.Data;
using IxriTor.DOUGA.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxriTor.DOUGA.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            StartScene();
            using var input = args.Length > 0 ? File.OpenText(args[0]) : System.Console.In;
            Host.Run(input);
            return 0;
        }

        /// <summary>Registers and loads the scene, as the player does at start.</summary>
        public static void StartScene()
        {
            PlayerLoop.SceneBuilder = BuildScene;
            PlayerLoop.LoadScene();
        }

        private static void BuildScene()
        {
            var go = new GameObject("MainView");
            var document = go.AddComponent<UIDocument>();
            document.uxmlPath = Path.Combine(Application.dataPath, "MainView.uxml");
            PlayerLoop.AddComponent<MainViewController>(go, controller =>
            {
                PlayerLoop.SetField(controller, "_uiDocument", document);
                PlayerLoop.SetField(controller, "_viewConfig", ScriptableObject.CreateInstance<ViewConfig>());
                // The Lite build's scene has _isLiteMode on; SingleInstanceManager tells it by the same name rule.
                if (Application.ExecutableName.Contains("Lite")) PlayerLoop.SetField(controller, "_isLiteMode", true);
            });
        }
    }
}
