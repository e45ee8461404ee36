/*
 * Stand-in for the host game's own types that the plug-in reads: the GUI manager with its border
 * containers and tabs, the board session (board, GM mode, camera, compass), the board builder,
 * the slab clipboard and hand tool. The board keeps every pasted asset with its world position,
 * so pastes, deletions and undo can be read back. No server, no rendering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Bounce.Mathematics;
using Bounce.Singletons;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Bounce.Singletons
{
    public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
    {
        public static T Instance { get; private set; }
        public static bool HasInstance => Instance != null;
        protected void Awake() => Instance = (T)this;
        protected void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public class SimpleSingletonBehaviour<T> : MonoBehaviour where T : SimpleSingletonBehaviour<T>
    {
        public static T Instance { get; private set; }
        public static bool HasInstance => Instance != null;
        protected void Awake() => Instance = (T)this;
        protected void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public class SingletonStateMBehaviour<T, TState> : MonoBehaviour where T : SingletonStateMBehaviour<T, TState>
    {
        public static T Instance { get; private set; }
        public static bool HasInstance => Instance != null;
        protected void Awake() => Instance = (T)this;
        protected void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public class PhotonSimpleSingletonStateMBehaviour<T>
    {
        public class State { }
    }
}

namespace Bounce.Mathematics
{
    public struct short3
    {
        public short x, y, z;
        public short3(short x, short y, short z) { this.x = x; this.y = y; this.z = z; }
    }
}

namespace Bounce.Unmanaged
{
    /// <summary>Marks the game's Bounce.Unmanaged namespace, which TSOreGenerator.UI.cs imports.</summary>
    internal static class NamespaceMarker { }
}

namespace DataModel
{
    /// <summary>The board being played; its Id changes when another board is opened.</summary>
    public sealed class BoardInfo
    {
        public Guid Id;
        public string Name;
    }
}

namespace Runtime.Scripts
{
    /// <summary>The slab the hand tool holds; it turns with the compass.</summary>
    public sealed class Slab
    {
        public int AssetCount;
        public Quaternion Rotation = Quaternion.identity;
        public void SetRotation(Quaternion rotation) => Rotation = rotation;
    }

    /// <summary>The builder tool that holds a slab on the cursor.</summary>
    public sealed class SlabBuilderBoardTool
    {
        private static SlabBuilderBoardTool _instance;
        private Slab _slab;
        public static Slab Held => _instance?._slab;

        public static void SpawnSlab(NativeArray<byte> data)
        {
            SlabData parsed = SlabData.Parse(data.ToArray());
            _instance ??= new SlabBuilderBoardTool();
            _instance._slab = new Slab { AssetCount = parsed.Positions.Count };
        }
    }
}

/// <summary>The parts of a slab that the board reads: layout ids with counts, and asset positions.</summary>
public sealed class SlabData
{
    public readonly List<(Guid Id, int Count)> Layouts = new List<(Guid, int)>();
    public readonly List<float3> Positions = new List<float3>();

    /// <summary>Reads a gzip slab; throws on bad data, as the game refuses it.</summary>
    public static SlabData Parse(byte[] gzip)
    {
        using var raw = new MemoryStream();
        using (var gz = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress)) gz.CopyTo(raw);
        raw.Position = 0;
        using var br = new BinaryReader(raw);
        if (br.ReadUInt32() != 0xD1CEFACE) throw new InvalidDataException("not a slab");
        br.ReadUInt16();
        int layouts = br.ReadUInt16();
        br.ReadUInt16();
        var data = new SlabData();
        for (int i = 0; i < layouts; i++)
        {
            var id = new Guid(br.ReadBytes(16));
            int count = br.ReadUInt16();
            br.ReadUInt16();
            data.Layouts.Add((id, count));
        }
        foreach (var layout in data.Layouts)
            for (int i = 0; i < layout.Count; i++)
            {
                ulong p = br.ReadUInt64();
                data.Positions.Add(new float3((p & 0x3FFFF) / 100f, ((p >> 18) & 0x3FFFF) / 100f, ((p >> 36) & 0x3FFFF) / 100f));
            }
        return data;
    }
}

public enum PushToTsClipboardResult { Success, InvalidData, TooLarge }

public sealed class Copied
{
    public struct RoughBounds
    {
        public float3 Origin;
        public float3 Size;
    }

    public SlabData Data;
    public RoughBounds RoughBoundsInfo;
}

public interface ISectorModificationTracker
{
    bool CheckIfIsAreaLoadedEnqueuingIfNot(short3 start, short3 end);
}

/// <summary>Render-slot bookkeeping: a head that only grows and the holes left by deletions.</summary>
public sealed class ShaderStateManager
{
    public sealed class SharedInt
    {
        public int Value { get; set; } = 1;
    }

    private readonly SharedInt _stateHead = new SharedInt();
    private readonly List<int> _holes = new List<int>();

    internal void Take(int count)
    {
        int fromHoles = Math.Min(count, _holes.Count);
        _holes.RemoveRange(_holes.Count - fromHoles, fromHoles);
        _stateHead.Value += count - fromHoles;
    }

    internal void Release(int count)
    {
        for (int i = 0; i < count; i++) _holes.Add(i);
    }
}

public sealed class BoardPresentation
{
    public ShaderStateManager ShaderStateManager { get; } = new ShaderStateManager();
}

/// <summary>A board: the assets placed on it, with an undo history of pastes and deletions.</summary>
public sealed class Board : ISectorModificationTracker
{
    public sealed class PlacedAsset
    {
        public Guid LayoutId;
        public Vector3 Position;
    }

    public sealed class Paste
    {
        public Vector3 Position;
        public byte Angle;
        public int AssetCount;
    }

    private Copied _clipboard;
    private readonly Stack<(List<PlacedAsset> Added, List<PlacedAsset> Removed)> _history = new Stack<(List<PlacedAsset>, List<PlacedAsset>)>();
    public readonly List<PlacedAsset> Assets = new List<PlacedAsset>();
    public readonly List<Paste> Pastes = new List<Paste>();
    public BoardPresentation BoardPresentation { get; } = new BoardPresentation();
    public ISectorModificationTracker ModificationTracker => this;
    public List<object> LocalOps { get; } = new List<object>();

    public bool CheckIfIsAreaLoadedEnqueuingIfNot(short3 start, short3 end) => true;

    public PushToTsClipboardResult PushDataToTsClipboard(NativeArray<byte> data, out Copied copied)
    {
        copied = null;
        SlabData parsed;
        try { parsed = SlabData.Parse(data.ToArray()); }
        catch (Exception) { return PushToTsClipboardResult.InvalidData; }
        float3 min = parsed.Positions.Aggregate(new float3(float.MaxValue, float.MaxValue, float.MaxValue), math.min);
        float3 max = parsed.Positions.Aggregate(new float3(float.MinValue, float.MinValue, float.MinValue), math.max);
        if (parsed.Positions.Count == 0) min = max = default;
        // The origin is the centre of the slab's footprint at its lowest point.
        float3 size = max - min;
        copied = new Copied
        {
            Data = parsed,
            RoughBoundsInfo = new Copied.RoughBounds { Origin = new float3(min.x + size.x * 0.5f, min.y, min.z + size.z * 0.5f), Size = size }
        };
        _clipboard = copied;
        return PushToTsClipboardResult.Success;
    }

    /// <summary>Places the clipboard so that its origin lands on position, turned by the angle code (15° steps).</summary>
    public void PasteCopied(float3 position, byte angle, ulong flags)
    {
        if (_clipboard == null) return;
        quaternion rot = AssetMath.DecodeAngleToQuaternion(angle);
        float3 origin = _clipboard.RoughBoundsInfo.Origin;
        var added = new List<PlacedAsset>();
        int index = 0;
        foreach (var layout in _clipboard.Data.Layouts)
            for (int i = 0; i < layout.Count; i++, index++)
            {
                float3 p = position + math.mul(rot, _clipboard.Data.Positions[index] - origin);
                added.Add(new PlacedAsset { LayoutId = layout.Id, Position = new Vector3(p.x, p.y, p.z) });
            }
        Assets.AddRange(added);
        BoardPresentation.ShaderStateManager.Take(added.Count);
        Pastes.Add(new Paste { Position = new Vector3(position.x, position.y, position.z), Angle = angle, AssetCount = added.Count });
        _history.Push((added, new List<PlacedAsset>()));
    }

    internal void Delete(Bounds bounds)
    {
        var removed = Assets.Where(a => bounds.Contains(a.Position)).ToList();
        if (removed.Count == 0) return;
        foreach (PlacedAsset a in removed) Assets.Remove(a);
        BoardPresentation.ShaderStateManager.Release(removed.Count);
        _history.Push((new List<PlacedAsset>(), removed));
    }

    internal void Undo()
    {
        if (_history.Count == 0) return;
        var (added, removed) = _history.Pop();
        foreach (PlacedAsset a in added) Assets.Remove(a);
        Assets.AddRange(removed);
        BoardPresentation.ShaderStateManager.Release(added.Count);
        BoardPresentation.ShaderStateManager.Take(removed.Count);
    }
}

public static class AssetMath
{
    public static quaternion DecodeAngleToQuaternion(byte angle) => quaternion.RotateY(math.radians(angle * 15f));
}

public static class BoardMath
{
    /// <summary>Keeps a 16 m zone coordinate inside the board's zone range.</summary>
    public static short3 ClampBaseBoardZoneCoord(short3 c) =>
        new short3(Clamp(c.x), Clamp(c.y), Clamp(c.z));

    private static short Clamp(short v) => (short)Math.Clamp((int)v, -1024, 1023);
}

public sealed class SelectionInfo
{
    public Bounds Bounds;
}

/// <summary>The GM's building tools; they act on the current board.</summary>
public static class BoardBuilder
{
    public static bool InBuilderMode { get; private set; }
    public static void SetMode(bool builder) => InBuilderMode = builder;
    public static SelectionInfo MakeSelectionAtPointInTime(Bounds bounds) => new SelectionInfo { Bounds = bounds };
    public static void DeleteAssetsInSelection(SelectionInfo selection) => BoardSessionManager.Board?.Delete(selection.Bounds);
    public static void Undo() => BoardSessionManager.Board?.Undo();
}

public sealed class BoardSessionManager : SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>
{
    public static DataModel.BoardInfo CurrentBoardInfo;
    public static bool InBoard { get; private set; }
    public static Board Board { get; private set; }

    /// <summary>Opens a new, empty board (the host's part).</summary>
    public static Board OpenBoard(string name)
    {
        Board = new Board();
        InBoard = true;
        CurrentBoardInfo = new DataModel.BoardInfo { Id = Guid.NewGuid(), Name = name };
        return Board;
    }

    public static void LeaveBoard()
    {
        Board = null;
        InBoard = false;
        CurrentBoardInfo = null;
    }
}

public sealed class LocalClient : SimpleSingletonBehaviour<LocalClient>
{
    public static bool IsInGmMode { get; set; }
}

public sealed class CameraController : SimpleSingletonBehaviour<CameraController>
{
    public static Vector3 ControllerPosition { get; set; }
    public static float CameraPlaneHeight { get; set; }
}

public static class BoardNavigationManager
{
    public static float CurrentNorthDirection { get; set; }
}

public static class AppStateManager
{
    public static bool UsingCodeInjection { get; set; }
}

/// <summary>Points the streamer keeps loaded around; the plug-in registers one while it builds.</summary>
public static class SectorDownloadManager
{
    public struct FocusHandle
    {
        public int Id;
    }

    private static int _next;
    public static readonly Dictionary<int, (float3 Center, float Radius)> FocusPoints = new Dictionary<int, (float3, float)>();

    public static FocusHandle RegisterFocusPoint(object owner, float3 center, float radius)
    {
        FocusPoints[++_next] = (center, radius);
        return new FocusHandle { Id = _next };
    }

    public static void UnregisterFocusPoint(FocusHandle handle) => FocusPoints.Remove(handle.Id);
}

/// <summary>One tab of a border container.</summary>
public class UIContainerContent : MonoBehaviour
{
    public interface IOnOpen
    {
        void OnOpen();
    }

    private Sprite _icon;
    private string _panelName;
    public bool GMVisable;
    public bool PlayerVisable;
    public bool SpectatorVisable;
    public bool AllowedOutsideOfBoards;
    public Sprite Icon => _icon;
    public string PanelName => _panelName;

    /// <summary>Shown for the current role and place.</summary>
    public bool IsVisibleNow =>
        (LocalClient.IsInGmMode ? GMVisable : PlayerVisable) && (AllowedOutsideOfBoards || BoardSessionManager.InBoard);
}

/// <summary>A side dock of tabs; its icon strip is rebuilt on RequestIconUpdate.</summary>
public class UI_BorderContainer : MonoBehaviour
{
    private Transform _contentContainer;
    public readonly List<UIContainerContent> Icons = new List<UIContainerContent>();
    public UIContainerContent Selected { get; private set; }

    public void Initialize(Transform contentContainer) => _contentContainer = contentContainer;

    public void RequestIconUpdate()
    {
        Icons.Clear();
        if (_contentContainer == null) return;
        foreach (Transform child in _contentContainer)
        {
            UIContainerContent content = child.gameObject.GetComponent<UIContainerContent>();
            if (content != null && content.IsVisibleNow) Icons.Add(content);
        }
    }

    /// <summary>Opens a tab: its IOnOpen parts are told, as the game does on an icon click.</summary>
    public void SelectPanel(UIContainerContent content)
    {
        Selected = content;
        if (content == null) return;
        foreach (UIContainerContent.IOnOpen listener in content.gameObject.GetComponents<UIContainerContent.IOnOpen>()) listener.OnOpen();
    }
}

/// <summary>The game's screen-space UI: a canvas with a left and a right border container.</summary>
public sealed class GUIManager : SingletonBehaviour<GUIManager>
{
    private Canvas _canvas;
    private RectTransform _tsRect;
    private UI_BorderContainer _rightBornerContainer;
    private UI_BorderContainer _leftBornerContainer;
    public bool HasInitalized { get; private set; }

    public UI_BorderContainer RightContainer => _rightBornerContainer;
    public UI_BorderContainer LeftContainer => _leftBornerContainer;

    /// <summary>Builds the canvas and both containers (the board scene's part).</summary>
    public void Build()
    {
        _canvas = gameObject.AddComponent<Canvas>();
        _tsRect = (RectTransform)transform;
        _tsRect.anchorMin = _tsRect.anchorMax = _tsRect.pivot = Vector2.zero;
        _tsRect.sizeDelta = new Vector2(Screen.width, Screen.height);
        _tsRect.anchoredPosition = Vector2.zero;
        _rightBornerContainer = MakeContainer("RightBorder");
        _leftBornerContainer = MakeContainer("LeftBorder");
        HasInitalized = true;
    }

    private UI_BorderContainer MakeContainer(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(go.transform, false);
        var container = go.AddComponent<UI_BorderContainer>();
        container.Initialize(content.transform);
        return container;
    }
}
