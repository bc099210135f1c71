// Stand-in for the game's own level loading, for the example host and the tests only: builds one
// small level out of the stand-in game classes, and adds or removes other players.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class LevelBuilder
{
    /// <summary>Loads a fresh "Level" scene and fills it; the game ends in its Main state.</summary>
    public static void Build()
    {
        SceneManager.LoadScene("Level");

        var managers = new GameObject("Game Managers");
        var director = managers.AddComponent<GameDirector>();
        managers.AddComponent<RoundDirector>().haulGoal = 1500;
        var enemies = managers.AddComponent<EnemyDirector>();
        var run = managers.AddComponent<RunManager>();
        var stats = managers.AddComponent<StatsManager>();
        managers.AddComponent<GameManager>().gameMode = PhotonNetwork.InRoom ? 1 : 0;
        foreach (var type in new[] { typeof(ValuableDirector), typeof(ItemManager), typeof(Map), typeof(InputManager), typeof(DebugCommandHandler), typeof(NetworkManager) })
            managers.AddComponent(type);

        var audio = new GameObject("Audio Scare");
        var scare = audio.AddComponent<AudioScare>();
        scare.source = audio.AddComponent<AudioSource>();
        scare.impactClip = AudioClip.Create("scare impact", 4410, 1, 44100, false);

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.position = new Vector3(0f, 1.6f, 0f);
        director.MainCamera = camera.AddComponent<Camera>();
        camera.AddComponent<CameraZoom>();

        // Catalogues: every prefab is an asset, loadable under its PrefabRef's path.
        var presets = new LevelValuables { name = "Valuables - Generic" };
        var teacup = AddValuable(presets.tiny, "Valuable Teacup", 50f, 300f);
        var vase = AddValuable(presets.small, "Valuable Vase", 300f, 1200f);
        var clock = AddValuable(presets.tall, "Valuable Grandfather Clock", 1000f, 4000f);
        var level = new Level { name = "Level - Manor" };
        level.ValuablePresets.Add(presets);
        run.levels.Add(level);

        var gun = AddItem(stats, "Items/", "Item Gun Handgun", "Handgun", true);
        var duck = AddItem(stats, "Items/", "Item Rubber Duck", "Rubber Duck", false);
        AddItem(stats, "Items/", "Item Health Pack Small", "Small Health Pack", false);
        AddItem(stats, "AssetBundles/kazoo/", "Item Kazoo", "Kazoo", false, new AssetBundle { name = "kazoo" });

        enemies.enemiesDifficulty1.Add(EnemySetupFor("Enemy - Crawler"));
        enemies.enemiesDifficulty2.Add(EnemySetupFor("Enemy - Hunter"));
        enemies.enemiesDifficulty3.Add(EnemySetupFor("Enemy - Giant"));

        var explosion = GameObject.Prefab("Part Prefab Explosion");
        var blast = explosion.AddComponent<ParticlePrefabExplosion>();
        blast.particleFire = Child(explosion, "Fire").AddComponent<ParticleSystem>();
        blast.particleSmoke = Child(explosion, "Smoke").AddComponent<ParticleSystem>();
        blast.light = explosion.AddComponent<Light>();
        blast.light.enabled = false;
        Resources.Register("Effects/Part Prefab Explosion", explosion);

        // Players: you, then anyone already in the room.
        var you = MakeAvatar(PhotonNetwork.LocalPlayer, Vector3.zero);
        var controller = new GameObject("Controller");
        controller.transform.position = you.transform.position;
        controller.AddComponent<Rigidbody>();
        controller.AddComponent<PlayerController>();
        foreach (var other in PhotonNetwork.PlayerListOthers) MakeAvatar(other, new Vector3(2f * other.ActorNumber, 0f, 0f));

        // The level's contents.
        SpawnEnemy(enemies.enemiesDifficulty1[0], new Vector3(10f, 0f, 10f));
        SpawnEnemy(enemies.enemiesDifficulty2[0], new Vector3(-10f, 0f, 12f));
        var spots = new[] { new Vector3(2f, 0.5f, 3f), new Vector3(-3f, 0.5f, 5f), new Vector3(4f, 0.5f, -4f) };
        var kinds = new[] { teacup, vase, clock };
        for (int i = 0; i < spots.Length; i++)
            Object.Instantiate(kinds[i].Prefab, spots[i], Quaternion.identity).GetComponent<ValuableObject>().DollarValueSetLogic();
        Object.Instantiate(gun.Prefab, new Vector3(1f, 0.5f, 2f), Quaternion.identity);
        Object.Instantiate(duck.Prefab, new Vector3(-1f, 0.5f, 2f), Quaternion.identity);
        var hurt = new GameObject("Hurt Collider");
        hurt.transform.position = you.transform.position;
        hurt.AddComponent<HurtCollider>().playerCausingHurt = you;
        var extraction = new GameObject("Extraction Point");
        extraction.transform.position = new Vector3(0f, 0f, -15f);
        extraction.AddComponent<ExtractionPoint>();

        director.currentState = GameDirector.gameState.Start;
        director.gameStateStart();
    }

    /// <summary>A player joins the room and gets an avatar; the game becomes multiplayer.</summary>
    public static PlayerAvatar AddPlayer(int actor)
    {
        var player = PhotonNetwork.AddPlayer(actor);
        var avatar = FindAvatar(actor) ?? MakeAvatar(player, new Vector3(2f * actor, 0f, 0f));
        if (GameManager.instance != null) GameManager.instance.gameMode = 1;
        return avatar;
    }

    /// <summary>Another player leaves: their avatar goes, and the game is solo again once the room closes.</summary>
    public static void RemovePlayer(int actor)
    {
        if (actor == PhotonNetwork.LocalPlayer.ActorNumber) return;
        var avatar = FindAvatar(actor);
        if (avatar != null)
        {
            GameDirector.instance.PlayerList.Remove(avatar);
            Object.Destroy(avatar.gameObject);
        }
        PhotonNetwork.RemovePlayer(actor);
        if (!PhotonNetwork.InRoom && GameManager.instance != null) GameManager.instance.gameMode = 0;
    }

    static PlayerAvatar FindAvatar(int actor)
    {
        var director = GameDirector.instance;
        if (director == null) return null;
        foreach (var avatar in director.PlayerList)
            if (avatar != null && avatar.photonView != null && avatar.photonView.Owner != null && avatar.photonView.Owner.ActorNumber == actor)
                return avatar;
        return null;
    }

    static PlayerAvatar MakeAvatar(Player owner, Vector3 position)
    {
        var go = new GameObject(owner.IsLocal ? "Player Avatar (you)" : "Player Avatar " + owner.NickName);
        go.transform.position = position;
        go.AddComponent<PhotonView>().Owner = owner;   // before the avatar and grabber, which check IsMine
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        go.AddComponent<PhysGrabber>().playerAvatar = avatar;

        var visuals = Child(go, "Visuals");
        var body = Child(visuals, "ANIM BOT");
        Child(body, "Body Mesh").AddComponent<MeshRenderer>();
        Child(body, "Head Mesh").AddComponent<MeshRenderer>();
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.animBotRoot = body.transform;

        var flashlight = Child(go, "Flashlight");
        avatar.flashlightController = flashlight.AddComponent<FlashlightController>();
        avatar.flashlightController.spotlight = flashlight.AddComponent<Light>();

        var tumble = Child(go, "Tumble");
        avatar.tumble = tumble.AddComponent<PlayerTumble>();
        avatar.tumble.rb = tumble.AddComponent<Rigidbody>();
        avatar.tumble.playerAvatar = avatar;

        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    /// <summary>A child at the parent's position; under a prefab it is part of the asset.</summary>
    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.position = parent.transform.position;
        return go;
    }

    static PrefabRef Register(string path, GameObject prefab, AssetBundle bundle = null)
    {
        Resources.Register(path, prefab);
        return new PrefabRef { ResourcePath = path, Bundle = bundle };
    }

    /// <summary>A prefab with a PhotonView and a PhysGrabObject on a Rigidbody.</summary>
    static PhysGrabObject GrabbablePrefab(string name)
    {
        var go = GameObject.Prefab(name);
        go.AddComponent<PhotonView>();
        var grab = go.AddComponent<PhysGrabObject>();
        grab.rb = go.AddComponent<Rigidbody>();
        return grab;
    }

    static PrefabRef AddValuable(List<PrefabRef> size, string name, float min, float max)
    {
        var grab = GrabbablePrefab(name);
        var valuable = grab.gameObject.AddComponent<ValuableObject>();
        valuable.physGrabObject = grab;
        valuable.valueMin = min;
        valuable.valueMax = max;
        grab.gameObject.AddComponent<PhysGrabObjectImpactDetector>().isValuable = true;
        size.Add(Register("Valuables/" + name, grab.gameObject));
        return size[size.Count - 1];
    }

    static PrefabRef AddItem(StatsManager stats, string folder, string assetName, string itemName, bool isGun, AssetBundle bundle = null)
    {
        var grab = GrabbablePrefab(assetName);
        if (isGun) grab.gameObject.AddComponent<ItemGun>().physGrabObject = grab;
        var item = new Item { name = assetName, itemName = itemName, prefab = Register(folder + assetName, grab.gameObject, bundle) };
        grab.gameObject.AddComponent<ItemAttributes>().item = item;
        stats.itemDictionary[assetName] = item;
        return item.prefab;
    }

    static EnemySetup EnemySetupFor(string name)
    {
        var root = GameObject.Prefab(name);
        var parent = root.AddComponent<EnemyParent>();
        var body = Child(root, "Enable");
        var enemy = parent.Enemy = body.AddComponent<Enemy>();
        enemy.EnemyParent = parent;
        enemy.Health = body.AddComponent<EnemyHealth>();
        enemy.Health.enemy = enemy;
        enemy.StateStunned = body.AddComponent<EnemyStateStunned>();
        enemy.StateStunned.Enemy = enemy;
        body.AddComponent<EnemyStateChaseBegin>().Enemy = enemy;
        enemy.Vision = body.AddComponent<EnemyVision>();
        enemy.Vision.enemy = enemy;
        enemy.CenterTransform = Child(body, "Center").transform;
        var grabBody = Child(root, "Rigidbody");
        enemy.enemyRigidbody = grabBody.AddComponent<EnemyRigidbody>();
        enemy.enemyRigidbody.enemy = enemy;
        grabBody.AddComponent<Rigidbody>();
        grabBody.AddComponent<PhotonView>();
        grabBody.AddComponent<PhysGrabObject>().rb = grabBody.GetComponent<Rigidbody>();

        var setup = new EnemySetup { name = name };
        setup.spawnObjects.Add(Register("Enemies/" + name, root));
        return setup;
    }

    static void SpawnEnemy(EnemySetup setup, Vector3 position)
    {
        var go = Object.Instantiate(setup.spawnObjects[0].Prefab, position, Quaternion.identity);
        var parent = go.GetComponent<EnemyParent>();
        parent.SetupDone = true;
        parent.firstSpawnPointUsed = true;
        parent.Enemy.EnemyTeleported(position);
        parent.SpawnRPC();
    }
}
