// The host's part: BepInEx loads the plug-in, the game sets up its session and scene, and the
// engine steps so that the mod's own ticks, popup and RPCs run. It prints what the mod did.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BraleNo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds one scene by hand and drives it through four scripted moments, with Step between them
/// advancing the engine in 0.1 s frames. The plug-in is added first, once Paths.ConfigPath is set,
/// then the session, item database, start screen, audio, Hud, players and monster. Print reads the
/// outcome back from the scene: the downed flag in the player's ZDO, the popup's texts and buttons,
/// the cooldown status effect, the last Hud message and any tombstone.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        // BepInEx: the config folder, and a GameObject that gets the plug-in.
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
        // The plug-in's base constructor runs inside AddComponent and combines Paths.ConfigPath
        // with its GUID to find its .cfg file, so the path is set on the line above first.
        new GameObject("BepInEx_Manager").AddComponent<Launch>();

        // The game: session, item database, start screen, audio, Hud, players and a monster.
        GameScene.StartSession();
        ObjectDB db = GameScene.CreateObjectDB();
        new GameObject("FejdStartup").AddComponent<FejdStartup>().SetupGui();
        new GameObject("AudioMan").AddComponent<AudioMan>();
        new GameObject("Hud").AddComponent<Hud>();
        Player local = GameScene.CreatePlayer("Alice", Vector3.zero);
        Player.m_localPlayer = local;
        local.GetInventory().AddItem(db.GetItemPrefab("MeadHealthMinor"), 2);
        Player friend = GameScene.CreatePlayer("Bjorn", new Vector3(-2f, 0f, 0f));
        MonsterAI monster = GameScene.CreateMonster("Greyling", new Vector3(1.5f, 0f, 0f));
        monster.m_attackDamage = 100f;

        // Five steps of 0.1 s give the monster, 1.5 units away, half a second of game time before
        // the first report.
        Step(5);
        Print("1. The monster hits Alice", local, monster);

        // The monster is destroyed before the click so it takes no part in later steps; the second
        // report passes null for it, so no target line is printed.
        UnityEngine.Object.Destroy(monster.gameObject);
        PopupButton("ButtonRight").onClick.Invoke();
        Step(5);
        Print("2. Alice clicks \"resurrect self\"", local, null);

        friend.Damage(new HitData { m_damage = 1000f });
        Step(5);
        local.m_hovering = friend.gameObject;
        Console.WriteLine("3. Bjorn dies; hovering him shows:\n   " + friend.GetHoverText().Replace("\n", "\n   "));
        local.Interact(friend.gameObject, false, false);
        Step(5);
        Console.WriteLine("   Alice uses him: Bjorn " + State(friend) + ", meads left " + Meads(local));

        // After these 40 steps (4 s), 60 steps or 6 s of game time have run in all when the second
        // deadly hit lands.
        Step(40);
        local.Damage(new HitData { m_damage = 1000f });
        Step(5);
        Print("4. Alice dies again during the cooldown", local, null);
    }

    private static void Step(int frames)
    {
        for (int i = 0; i < frames; i++) Engine.Step(0.1f);
    }

    private static Transform Popup()
    {
        // Resources.FindObjectsOfTypeAll also returns inactive objects, so the popup is found
        // whether or not it is shown; First throws if no object has that name.
        return Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "BRS_DownedUnifiedPopup").Find("PopupBlockingBackground/Popup");
    }

    private static Button PopupButton(string name)
    {
        return Popup().Find(name).GetComponent<Button>();
    }

    private static string State(Player player)
    {
        // Dead is checked before the downed flag, so a dead player reads "dead" whatever the ZDO
        // holds; health prints with one decimal, e.g. 25 gives "25.0".
        return (player.IsDead() ? "dead" : player.m_nview.GetZDO().GetBool("brs_downed") ? "Downed" : "up") + ", health " + player.GetHealth().ToString("0.0");
    }

    private static int Meads(Player player)
    {
        // Adds up the stack sizes of every item in the inventory, so any item counts, not only
        // meads.
        return player.GetInventory().GetAllItems().Sum(item => item.m_stack);
    }

    private static void Print(string step, Player local, MonsterAI monster)
    {
        Console.WriteLine(step + ": Alice " + State(local));
        if (Popup().gameObject.activeInHierarchy)
        {
            Console.WriteLine("   popup: " + Popup().Find("HeaderText").GetComponent<TMP_Text>().text);
            Console.WriteLine("   " + Popup().Find("BodyText").GetComponent<TMP_Text>().text.Replace("\n\n", "\n").Replace("\n", "\n   "));
            foreach (string name in new[] { "ButtonLeft", "ButtonCenter", "ButtonRight" })
            {
                Button button = PopupButton(name);
                // Only the button's own active flag is checked; an active button that is not
                // interactable is still printed, marked as not clickable.
                if (button.gameObject.activeSelf)
                    Console.WriteLine("   [" + button.GetComponentsInChildren<TMP_Text>(true)[0].text + "]" + (button.interactable ? string.Empty : " (not clickable)"));
            }
        }
        if (monster != null)
            Console.WriteLine("   monster's target: " + (monster.m_targetCreature != null ? monster.m_targetCreature.m_name : "none"));
        // The cooldown is looked up by the stable hash of its name; null prints "none", otherwise
        // its localized name and m_ttl rounded to whole seconds.
        StatusEffect cooldown = local.GetSEMan().GetStatusEffect("RessurectCooldown_bal".GetStableHashCode());
        Console.WriteLine("   meads left " + Meads(local) + ", cooldown: " + (cooldown != null ? Localization.instance.Localize(cooldown.m_name) + " " + cooldown.m_ttl.ToString("0") + "s" : "none"));
        Console.WriteLine("   message: " + MessageHud.instance.m_lastMessage);
        Console.WriteLine("   tombstone: " + (Resources.FindObjectsOfTypeAll<TombStone>().Length > 0 ? "yes" : "no"));
    }
}
