/*
 * Does the host's part, as the game and the mod loader would: builds a small scene, loads the
 * add-on from BepInEx/config under the current directory, then runs one frame for each line of
 * standard input and prints what the frame drew and the cursor's state. At the end it unloads the
 * add-on and prints every character.
 * Run: dotnet run --project example -- [--addons] NAME:STATE ...   (STATE: dead, fullyPassedOut,
 * passedOut, awake; Me:STATE sets your own). A line holds the frame's KeyCode names, wheel=N,
 * click=TEXT and wait=SECONDS; an empty line is an idle frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace ReviveOthersFix.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            BuildScene(args.Where(a => a != "--addons").ToArray());
            Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            GameObject manager = Load(args.Contains("--addons"));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    RunFrame(line);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
                {
                    Console.WriteLine("  无法识别的输入: " + ex.Message);
                    continue;
                }
                foreach (string text in Engine.Drawn)
                    Console.WriteLine("  | " + text);
                Console.WriteLine($"  [cursor] lockState={Cursor.lockState} visible={Cursor.visible}");
            }

            UnityEngine.Object.Destroy(manager);
            foreach (var character in Character.AllCharacters)
            {
                var data = character.data;
                Console.WriteLine($"{character.characterName} dead={data.dead} passedOut={data.passedOut} " +
                                  $"fullyPassedOut={data.fullyPassedOut} position={character.transform.position}");
            }
        }

        /// <summary>
        /// A fresh scene: ground whose top is y = 0, you ("Me") 1 m above the origin and each
        /// NAME:STATE teammate 1 m above the ground, 10 m apart along +x, all in the room.
        /// </summary>
        public static void BuildScene(params string[] players)
        {
            Engine.Reset();
            Character.AllCharacters.Clear();
            Screen.width = 1920;
            Screen.height = 1080;
            Engine.AddBox(new Vector3(-500f, -1f, -500f), new Vector3(500f, 0f, 500f), "Terrain");

            string me = players.FirstOrDefault(p => p.StartsWith("Me:"));
            Character.localCharacter = AddPlayer("Me", me?.Substring(3) ?? "awake", Vector3.up);
            var teammates = players.Where(p => p != me).ToArray();
            for (int i = 0; i < teammates.Length; i++)
            {
                string[] parts = teammates[i].Split(':');
                if (parts.Length != 2)
                    throw new ArgumentException($"队友应写作 NAME:STATE，而不是 '{teammates[i]}'");
                AddPlayer(parts[0], parts[1], new Vector3(10f * (i + 1), 1f, 0f));
            }

            PhotonNetwork.CurrentRoom = new Room { PlayerCount = Character.AllCharacters.Count };
            new GameObject("CursorHandler").AddComponent<CursorHandler>();
        }

        private static Character AddPlayer(string name, string state, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<PhotonView>().Owner = new Player { NickName = name };
            var character = go.AddComponent<Character>();
            character.characterName = name;
            character.IsPlayerControlled = true;
            character.refs.ragdoll.partDict[BodypartType.Torso] = go.transform;
            switch (state)
            {
                case "dead": character.data.dead = true; break;
                case "fullyPassedOut": character.data.fullyPassedOut = true; break;
                case "passedOut": character.data.passedOut = true; break;
                case "awake": break;
                default: throw new ArgumentException($"未知状态 '{state}'（可用 dead、fullyPassedOut、passedOut、awake）");
            }
            Character.AllCharacters.Add(character);
            return character;
        }

        /// <summary>
        /// Loads the add-on onto a manager GameObject as the mod loader does; with addons, the two
        /// other add-ons' stand-ins are loaded first.
        /// </summary>
        public static GameObject Load(bool addons)
        {
            var manager = new GameObject("BepInEx_Manager");
            if (addons)
            {
                var assembly = Assembly.Load("OtherAddons");
                manager.AddComponent(assembly.GetType("SelfResurrection.Plugin"));
                manager.AddComponent(assembly.GetType("SelfResurrectionFix.Plugin"));
            }
            manager.AddComponent<Plugin>();
            return manager;
        }

        /// <summary>
        /// Runs one frame with the input that a line of typed input names. A word that does not
        /// parse throws before any of the line's input is set.
        /// </summary>
        public static void RunFrame(string line)
        {
            var input = new List<Action>();
            foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.StartsWith("wheel="))
                {
                    float y = float.Parse(word.Substring(6), CultureInfo.InvariantCulture);
                    input.Add(() => Engine.Wheel = new Vector2(0f, y));
                }
                else if (word.StartsWith("click="))
                    input.Add(() => Engine.Click = word.Substring(6));
                else if (word.StartsWith("wait="))
                {
                    float seconds = float.Parse(word.Substring(5), CultureInfo.InvariantCulture);
                    input.Add(() => Time.time += seconds);
                }
                else
                {
                    KeyCode key = Enum.Parse<KeyCode>(word);
                    input.Add(() => Engine.Pressed.Add(key));
                }
            }
            input.ForEach(set => set());
            Engine.Frame();
        }
    }
}
