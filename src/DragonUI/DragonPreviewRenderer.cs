/*
 * Shows a live, rotatable 3D preview of a creature inside a UI RawImage by building a
 * renderer-only copy of its transform hierarchy on a dedicated layer and rendering that copy with
 * a private camera into a RenderTexture. Initialize tears down any previous preview, then builds
 * the texture, an offset root, the clone and the camera in that order, and frames the clone once.
 * Each LateUpdate copies the source's local transforms onto the clone so its animation is
 * mirrored, while Update turns the root when the user drags inside the image without Ctrl.
 * Cloning, renderer setup and bone remapping all share one source-to-clone transform map. Cleanup,
 * also run from OnDestroy, destroys everything created and releases the texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BetterRiding.DragonUI
{
    public class DragonPreviewRenderer : MonoBehaviour
    {
        /// <summary>
        /// Links one source transform to its clone, so the per-frame pose copy can walk a flat list
        /// instead of the hierarchy.
        /// </summary>
        private class TransformPair
        {
            public Transform Source;
            public Transform Destination;
        }

        /// <summary>
        /// Maps every source transform, including the source root, to its clone. It is used to
        /// attach renderers to the matching clone object and to remap skinned bones, and it is
        /// filled by CreateVisualClone and CopyChildren.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _transformMap =
            new Dictionary<Transform, Transform>();

        /// <summary>
        /// Holds every cloned descendant but not the root, so pose syncing never overwrites the
        /// clone root's fixed yaw or the recentring offset set by FrameDragon.
        /// </summary>
        private readonly List<TransformPair> _liveTransforms =
            new List<TransformPair>();

        private Camera _camera;
        private RenderTexture _renderTexture;
        private RawImage _targetImage;
        private GameObject _previewRoot;
        private GameObject _previewModel;
        private GameObject _lightRoot;
        private Character _sourceDragon;
        private RectTransform _previewRect;
        private Canvas _canvas;
        /// <summary>
        /// True from a left press inside the preview without Ctrl until release, or until Ctrl is
        /// pressed mid-drag.
        /// </summary>
        private bool _rotating;
        private Vector2 _lastMousePosition;

        /// <summary>
        /// Square render target size in pixels; the RawImage stretches it to fit its own rect.
        /// </summary>
        private const int TextureWidth = 384;
        private const int TextureHeight = 384;
        /// <summary>
        /// Degrees of yaw per screen pixel of horizontal mouse movement.
        /// </summary>
        private const float RotationSpeed = 0.35f;
        /// <summary>
        /// Layer index given to every preview object, and the only layer in the preview camera's
        /// culling mask.
        /// </summary>
        private const int PreviewLayer = 31;
        /// <summary>
        /// Initial yaw in degrees applied to the clone under the root; the camera sits on the
        /// root's -Z side looking toward +Z.
        /// </summary>
        private const float DefaultDragonAngle = 205f;

        public void Initialize(RawImage targetImage, Character dragon)
        {
            // Running Cleanup first makes a repeated call replace the previous preview, so a null
            // argument leaves no preview at all rather than keeping the old one.
            Cleanup();

            if (targetImage == null)
            {
                return;
            }

            if (dragon == null)
            {
                return;
            }

            _targetImage = targetImage;
            // The image stays hidden while the texture is empty and is shown only after the first
            // explicit render below.
            _targetImage.enabled = false;
            _sourceDragon = dragon;
            _previewRect = targetImage.rectTransform;
            _canvas = targetImage.GetComponentInParent<Canvas>();

            // Order matters: the camera needs the texture as its target, the clone needs the root
            // as its parent, and framing needs the clone's renderers in the current pose, which
            // SynchronizeDragonPose applies just before it.
            CreateRenderTexture(targetImage);
            CreatePreviewRoot();
            CreateVisualClone();
            CreateCamera();
            SynchronizeDragonPose();
            FrameDragon();

            if (_camera != null && _renderTexture != null)
            {
                // Renders one frame immediately so the image has content on the frame it is
                // enabled; after that the enabled camera keeps rendering into the texture every
                // frame.
                _camera.Render();
            }

            targetImage.enabled = true;
        }

        private void Update()
        {
            if (_previewRoot == null)
            {
                return;
            }

            if (_previewRect == null)
            {
                return;
            }

            // Ctrl+left drag is used to move the window, so a press with Ctrl never starts
            // rotation, and pressing Ctrl mid-drag stops it.
            bool controlHeld =
                Input.GetKey(KeyCode.LeftControl) ||
                Input.GetKey(KeyCode.RightControl);

            Vector2 mousePosition = Input.mousePosition;

            if (Input.GetMouseButtonDown(0))
            {
                if (!controlHeld && IsMouseInsidePreview(mousePosition))
                {
                    _rotating = true;
                    // Seeding the last position on the press frame makes the first delta zero.
                    _lastMousePosition = mousePosition;
                }
            }

            if (_rotating && Input.GetMouseButton(0))
            {
                if (controlHeld)
                {
                    _rotating = false;
                    return;
                }

                Vector2 mouseDelta = mousePosition - _lastMousePosition;
                _lastMousePosition = mousePosition;

                // Dragging right turns the model by a negative angle about world up; for example,
                // a 40 px move to the right gives -14 degrees.
                float yaw =
                    -mouseDelta.x *
                    RotationSpeed;

                // Rotating the root rather than the clone keeps the clone's own yaw offset.
                // Because FrameDragon moved the clone's bounds center onto the root position, the
                // model turns about its own vertical center line.
                _previewRoot.transform.Rotate(
                    Vector3.up,
                    yaw,
                    Space.World);
            }

            // Releasing the button always ends rotation, even if the press began outside the
            // preview.
            if (Input.GetMouseButtonUp(0))
            {
                _rotating = false;
            }
        }

        private bool IsMouseInsidePreview(
            Vector2 screenPosition)
        {
            if (_previewRect == null)
            {
                return false;
            }

            // Screen Space Overlay canvases need a null camera for the hit test; other render
            // modes use the canvas's world camera.
            Camera eventCamera = null;

            if (_canvas != null &&
                _canvas.renderMode !=
                    RenderMode.ScreenSpaceOverlay)
            {
                eventCamera = _canvas.worldCamera;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(
                _previewRect,
                screenPosition,
                eventCamera);
        }

        /// <summary>
        /// Runs after Update and animation have posed the source for this frame, so the copy
        /// reflects the current frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_sourceDragon == null)
            {
                return;
            }

            if (_previewModel == null)
            {
                return;
            }

            SynchronizeDragonPose();
        }

        private void SynchronizeDragonPose()
        {
            // Copies local rather than world values: each clone has the same parent chain as its
            // source, so matching local values reproduces the pose relative to the clone root,
            // wherever the source stands in the world. Pairs whose source or clone has been
            // destroyed are skipped.
            for (int i = 0; i < _liveTransforms.Count; i++)
            {
                TransformPair pair = _liveTransforms[i];

                if (pair == null)
                {
                    continue;
                }

                if (pair.Source == null)
                {
                    continue;
                }

                if (pair.Destination == null)
                {
                    continue;
                }

                pair.Destination.localPosition =
                    pair.Source.localPosition;

                pair.Destination.localRotation =
                    pair.Source.localRotation;

                pair.Destination.localScale =
                    pair.Source.localScale;
            }
        }

        private void CreateRenderTexture(
            RawImage targetImage)
        {
            // The 24-bit depth buffer lets the model's parts sort by depth.
            _renderTexture = new RenderTexture(
                TextureWidth,
                TextureHeight,
                24,
                RenderTextureFormat.ARGB32);

            _renderTexture.name =
                "BetterRiding_DragonPreviewTexture";

            // Two-sample multisampling smooths the edges of the rendered model.
            _renderTexture.antiAliasing = 2;
            _renderTexture.filterMode =
                FilterMode.Bilinear;
            _renderTexture.wrapMode =
                TextureWrapMode.Clamp;

            _renderTexture.Create();

            // Clears the new texture to fully transparent black, then restores the previously
            // active target so other rendering is unaffected.
            RenderTexture previous =
                RenderTexture.active;

            RenderTexture.active = _renderTexture;

            GL.Clear(
                true,
                true,
                new Color(0f, 0f, 0f, 0f));

            RenderTexture.active = previous;

            // A white tint leaves the texture colors unchanged.
            targetImage.texture = _renderTexture;
            targetImage.color = Color.white;
        }

        private void CreatePreviewRoot()
        {
            _previewRoot = new GameObject(
                "BetterRiding_DragonPreviewRoot");

            // Places the preview far from the scene origin; the clone and the camera are
            // positioned relative to this point.
            _previewRoot.transform.position =
                new Vector3(10000f, 10000f, 10000f);

            _previewRoot.transform.rotation =
                Quaternion.identity;

            // The layer is set on each created object separately, because children do not inherit
            // it.
            _previewRoot.layer = PreviewLayer;
        }

        private void CreateVisualClone()
        {
            if (_sourceDragon == null)
            {
                return;
            }

            if (_previewRoot == null)
            {
                return;
            }

            // Clears stale mappings in case this runs without a preceding Cleanup.
            _transformMap.Clear();
            _liveTransforms.Clear();

            _previewModel =
                new GameObject("DragonPreviewVisual");

            _previewModel.layer = PreviewLayer;

            _previewModel.transform.SetParent(
                _previewRoot.transform,
                false);

            _previewModel.transform.localPosition =
                Vector3.zero;

            // Only this clone root carries the fixed yaw; it is not in _liveTransforms, so pose
            // syncing never resets it.
            _previewModel.transform.localRotation =
                Quaternion.Euler(
                    0f,
                    DefaultDragonAngle,
                    0f);

            _previewModel.transform.localScale =
                Vector3.one;

            // Mapping the source root to the clone root lets renderers on the source root itself,
            // and bones that point at it, resolve.
            _transformMap[
                _sourceDragon.transform] =
                    _previewModel.transform;

            // The hierarchy must be complete before renderers are copied, because renderer and
            // bone lookups go through _transformMap.
            CopyChildren(
                _sourceDragon.transform,
                _previewModel.transform);

            CopyRenderers(
                _sourceDragon.transform);
        }

        /// <summary>
        /// Recursively mirrors the source hierarchy depth-first, creating empty objects that carry
        /// only the name, layer and local transform, and records each pair in both the map and the
        /// live list. No source components are copied here, so the only components the clone gets
        /// are the renderers added afterwards.
        /// </summary>
        private void CopyChildren(
            Transform sourceParent,
            Transform destinationParent)
        {
            for (int i = 0; i < sourceParent.childCount; i++)
            {
                Transform source =
                    sourceParent.GetChild(i);

                GameObject clone =
                    new GameObject(source.name);

                clone.layer = PreviewLayer;

                Transform destination =
                    clone.transform;

                // Passing false keeps the local values set next relative to the new parent.
                destination.SetParent(
                    destinationParent,
                    false);

                destination.localPosition =
                    source.localPosition;

                destination.localRotation =
                    source.localRotation;

                destination.localScale =
                    source.localScale;

                _transformMap[
                    source] =
                        destination;

                _liveTransforms.Add(
                    new TransformPair
                    {
                        Source = source,
                        Destination =
                            destination
                    });

                CopyChildren(
                    source,
                    destination);
            }
        }

        /// <summary>
        /// Plain and skinned meshes are handled separately because skinned ones also need their
        /// bones remapped.
        /// </summary>
        private void CopyRenderers(
            Transform sourceRoot)
        {
            CopyMeshRenderers(
                sourceRoot);

            CopySkinnedMeshRenderers(
                sourceRoot);
        }

        private void CopyMeshRenderers(
            Transform sourceRoot)
        {
            // Passing true includes inactive objects; the loop then filters them out.
            MeshRenderer[] renderers =
                sourceRoot.GetComponentsInChildren<
                    MeshRenderer>(true);

            foreach (MeshRenderer source in renderers)
            {
                if (source == null)
                {
                    continue;
                }

                // Disabled renderers and those on inactive objects are skipped so hidden parts of
                // the creature stay hidden in the preview.
                if (!source.enabled || !source.gameObject.activeInHierarchy)
                {
                    continue;
                }

                MeshFilter sourceFilter =
                    source.GetComponent<
                        MeshFilter>();

                if (sourceFilter == null)
                {
                    continue;
                }

                if (sourceFilter.sharedMesh == null)
                {
                    continue;
                }

                Transform destination;

                // A renderer whose object has no clone is skipped.
                if (!_transformMap.TryGetValue(
                    source.transform,
                    out destination))
                {
                    continue;
                }

                MeshFilter filter =
                    destination.gameObject
                        .AddComponent<MeshFilter>();

                filter.sharedMesh =
                    sourceFilter.sharedMesh;

                MeshRenderer renderer =
                    destination.gameObject
                        .AddComponent<MeshRenderer>();

                // Materials are assigned as shared references, so the clone renders with the same
                // material assets as the source.
                renderer.sharedMaterials =
                    source.sharedMaterials;

                renderer.shadowCastingMode =
                    UnityEngine.Rendering
                        .ShadowCastingMode.On;

                renderer.receiveShadows =
                    true;

                // Light and reflection probes are not sampled, so the clone's lighting does not
                // depend on probes near the far-off root.
                renderer.lightProbeUsage =
                    UnityEngine.Rendering
                        .LightProbeUsage.Off;

                renderer.reflectionProbeUsage =
                    UnityEngine.Rendering
                        .ReflectionProbeUsage.Off;

                // Copies any per-renderer material overrides held in the source's property block
                // onto the clone's renderer.
                MaterialPropertyBlock
                propertyBlock =
                    new MaterialPropertyBlock();

                source.GetPropertyBlock(
                    propertyBlock);

                renderer.SetPropertyBlock(
                    propertyBlock);
            }
        }

        private void CopySkinnedMeshRenderers(
            Transform sourceRoot)
        {
            SkinnedMeshRenderer[] renderers =
                sourceRoot.GetComponentsInChildren<
                    SkinnedMeshRenderer>(true);

            foreach (
                SkinnedMeshRenderer source
                in renderers)
            {
                if (source == null)
                {
                    continue;
                }

                if (!source.enabled || !source.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (source.sharedMesh == null)
                {
                    continue;
                }

                Transform destination;

                if (!_transformMap.TryGetValue(
                    source.transform,
                    out destination))
                {
                    continue;
                }

                SkinnedMeshRenderer renderer =
                    destination.gameObject
                        .AddComponent<
                            SkinnedMeshRenderer>();

                renderer.sharedMesh =
                    source.sharedMesh;

                renderer.sharedMaterials =
                    source.sharedMaterials;

                // Starts from the source's local bounds; because updateWhenOffscreen is set, the
                // renderer recomputes its bounds from its bones each frame, so culling and
                // FrameDragon see the animated extent.
                renderer.localBounds =
                    source.localBounds;

                renderer.updateWhenOffscreen =
                    true;

                renderer.quality =
                    source.quality;

                renderer.shadowCastingMode =
                    UnityEngine.Rendering
                        .ShadowCastingMode.On;

                renderer.receiveShadows =
                    true;

                renderer.lightProbeUsage =
                    UnityEngine.Rendering
                        .LightProbeUsage.Off;

                renderer.reflectionProbeUsage =
                    UnityEngine.Rendering
                        .ReflectionProbeUsage.Off;

                // Each bone is swapped for its clone, so the mesh deforms from the clone skeleton
                // that SynchronizeDragonPose drives. Bones that are null or have no clone stay
                // null at the same index, which keeps the array aligned with the mesh's bone
                // weights.
                Transform[] sourceBones =
                    source.bones;

                Transform[] destinationBones =
                    new Transform[
                        sourceBones.Length];

                for (
                    int i = 0;
                    i < sourceBones.Length;
                    i++)
                {
                    Transform bone =
                        sourceBones[i];

                    if (bone == null)
                    {
                        continue;
                    }

                    Transform translated;

                    if (_transformMap.TryGetValue(
                        bone,
                        out translated))
                    {
                        destinationBones[i] =
                            translated;
                    }
                }

                renderer.bones =
                    destinationBones;

                // If the root bone has no mapped clone, the new renderer's root bone is left
                // unset.
                if (source.rootBone != null)
                {
                    Transform translatedRoot;

                    if (_transformMap.TryGetValue(
                        source.rootBone,
                        out translatedRoot))
                    {
                        renderer.rootBone =
                            translatedRoot;
                    }
                }

                MaterialPropertyBlock
                propertyBlock =
                    new MaterialPropertyBlock();

                source.GetPropertyBlock(
                    propertyBlock);

                renderer.SetPropertyBlock(
                    propertyBlock);
            }
        }

        private void CreateCamera()
        {
            GameObject cameraObject =
                new GameObject(
                    "BetterRiding_DragonPreviewCamera");

            cameraObject.layer = PreviewLayer;

            _camera =
                cameraObject.AddComponent<Camera>();

            _camera.targetTexture =
                _renderTexture;

            // A solid transparent background lets the UI behind the RawImage show through around
            // the model.
            _camera.clearFlags =
                CameraClearFlags.SolidColor;

            _camera.backgroundColor =
                new Color(
                    0f,
                    0f,
                    0f,
                    0f);

            _camera.fieldOfView = 35f;

            _camera.nearClipPlane = 0.01f;
            _camera.farClipPlane = 200f;

            // Only PreviewLayer is drawn, so the camera sees the preview objects alone.
            _camera.cullingMask =
                1 << PreviewLayer;

            _camera.allowHDR = true;
            _camera.allowMSAA = true;
            // Position and clip planes are set later by FrameDragon.
            _camera.useOcclusionCulling = false;
        }

        private void CreateLighting()
        {
        }

        private void CreateDirectionalLight(
            string name,
            Vector3 rotation,
            float intensity)
        {
        }

        /// <summary>
        /// Moves the clone so its combined renderer bounds are centered on the root, then places
        /// the camera in front of it at a distance scaled to the largest bounds extent.
        /// </summary>
        private void FrameDragon()
        {
            if (_previewModel == null)
            {
                return;
            }

            if (_previewRoot == null)
            {
                return;
            }

            if (_camera == null)
            {
                return;
            }

            Renderer[] renderers =
                _previewModel
                    .GetComponentsInChildren<
                        Renderer>(true);

            if (renderers == null)
            {
                return;
            }

            if (renderers.Length == 0)
            {
                return;
            }

            // Bounds start from the first enabled renderer rather than a default box, because
            // encapsulating into a default box would pull the world origin into the result.
            bool initialized = false;
            Bounds bounds = new Bounds();

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                if (!renderer.enabled)
                {
                    continue;
                }

                if (!initialized)
                {
                    bounds = renderer.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(
                        renderer.bounds);
                }
            }

            if (!initialized)
            {
                return;
            }

            Vector3 wrapperCenter =
                _previewRoot.transform.position;

            // Shifting by root minus bounds center puts the visual center exactly on the root,
            // which is the pivot Update rotates about.
            Vector3 recenter =
                wrapperCenter - bounds.center;

            _previewModel.transform.position +=
                recenter;

            // Bounds are measured again from the moved renderers.
            bounds = CalculateBounds();

            // Takes the largest full extent of the bounds. For example, a size of (4, 3, 8) gives
            // 8, a camera distance of 14, a camera 0.4 above the center on the -Z side, and a far
            // plane of 14 + 32 = 46.
            float radius = Mathf.Max(
                bounds.size.x,
                bounds.size.y,
                bounds.size.z);

            // Tiny or empty bounds fall back to 1 so the camera is not placed inside the model.
            if (radius < 0.1f)
            {
                radius = 1f;
            }

            Vector3 center = bounds.center;

            float distance =
                radius * 1.75f;

            _camera.transform.position =
                center +
                new Vector3(
                    0f,
                    radius * 0.05f,
                    -distance);

            _camera.transform.LookAt(
                center);

            _camera.nearClipPlane = 0.01f;
            // The far plane reaches well past the back of the model.
            _camera.farClipPlane =
                distance + (radius * 4f);
        }

        /// <summary>
        /// Recomputes the combined world bounds of enabled clone renderers; if none is enabled, it
        /// returns a unit box at the root so callers always get a usable center.
        /// </summary>
        private Bounds CalculateBounds()
        {
            Renderer[] renderers =
                _previewModel
                    .GetComponentsInChildren<
                        Renderer>(true);

            bool initialized = false;

            Bounds bounds =
                new Bounds(
                    _previewRoot.transform.position,
                    Vector3.one);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                if (!renderer.enabled)
                {
                    continue;
                }

                if (!initialized)
                {
                    bounds = renderer.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(
                        renderer.bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Each step is null-guarded, so a repeated call does nothing further; Destroy takes effect
        /// at the end of the frame.
        /// </summary>
        public void Cleanup()
        {
            // Hides the image first so it does not show the texture that is being released.
            if (_targetImage != null)
            {
                _targetImage.enabled = false;
            }

            _rotating = false;
            _sourceDragon = null;
            _previewRect = null;
            _canvas = null;

            _transformMap.Clear();
            _liveTransforms.Clear();

            if (_previewModel != null)
            {
                // The model is a child of the root and would be destroyed with it; destroying it
                // here also clears its reference.
                Destroy(_previewModel);
                _previewModel = null;
            }

            if (_previewRoot != null)
            {
                Destroy(_previewRoot);
                _previewRoot = null;
            }

            if (_camera != null)
            {
                Destroy(
                    _camera.gameObject);

                _camera = null;
            }

            if (_lightRoot != null)
            {
                Destroy(_lightRoot);
                _lightRoot = null;
            }

            if (_renderTexture != null)
            {
                // Release frees the texture's GPU memory, and Destroy then removes the texture
                // object itself.
                _renderTexture.Release();
                Destroy(_renderTexture);
                _renderTexture = null;
            }

            _targetImage = null;
        }

        /// <summary>
        /// Makes sure the texture and preview objects go away with this component.
        /// </summary>
        private void OnDestroy()
        {
            Cleanup();
        }
    }
}
