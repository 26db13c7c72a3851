/*
 * Draws a temporary glow around a game object. Activate measures the combined bounds of the
 * object's non-line renderers and builds a child object holding two looping line-renderer rings
 * and a point light. Update then animates them every frame on unscaled time. The glow lasts
 * fifteen seconds from the latest Activate call. Expiry, a lost visual piece or an exception
 * during animation all go through StopHighlight, which destroys the component, and OnDestroy then
 * removes the visuals and the material it created. ClearAll stops every live instance it can find.
 */
using System;
using UnityEngine;

namespace RunicStorage.Runtime
{
    internal sealed class StorageSearchHighlight : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time the glow stays up after the most recent Activate call.
        /// </summary>
        private const float LifetimeSeconds = 15f;
        /// <summary>
        /// Points per ring; each ring is drawn as a closed loop through this many positions.
        /// </summary>
        private const int Segments = 48;

        private GameObject _visualRoot;
        private LineRenderer[] _rings;
        private Material _material;
        private Light _light;
        private Vector3 _center;
        private float _radius;
        private float _height;
        private float _expiresAt;
        /// <summary>
        /// Set once teardown starts, so Activate, Update and repeated StopHighlight calls do
        /// nothing while the component waits to be destroyed.
        /// </summary>
        private bool _stopping;

        internal void Activate()
        {
            if (_stopping)
            {
                return;
            }
            // A repeat call on a live highlight only extends the lifetime here; the bounds and
            // visuals from the first call are kept.
            _expiresAt = Time.unscaledTime + LifetimeSeconds;
            if (_visualRoot)
            {
                if (VisualsAreValid())
                {
                    return;
                }
                // If a ring or the light was destroyed from outside, the whole highlight is torn
                // down rather than rebuilt.
                StopHighlight();
                return;
            }
            // Fallback when no usable renderer exists: a one-unit box at the object's position.
            Bounds bounds = new Bounds(transform.position, Vector3.one);
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                // Line renderers are skipped so that rings under the object do not feed into the
                // measured size.
                if (!renderer || renderer is LineRenderer)
                {
                    continue;
                }
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            _center = bounds.center;
            // Radius is 1.35 times the larger horizontal half-extent, with a minimum of 0.75. For
            // example, bounds 2 wide and 1 deep give extents.x 1, so the radius is 1.35.
            _radius = Math.Max(0.75f, Math.Max(bounds.extents.x, bounds.extents.z) * 1.35f);
            // Ring spread uses the full vertical size of the bounds, with a minimum of 0.6.
            _height = Math.Max(0.6f, bounds.size.y);

            _visualRoot = new GameObject("RunicStorageSearchGlow");
            // Parenting to the host lets the glow follow the object and be destroyed with it;
            // world position is kept so it stays at the bounds centre.
            _visualRoot.transform.SetParent(transform, true);
            _visualRoot.transform.position = _center;
            // If neither shader is found, the rings keep the LineRenderer's default material.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader != null)
            {
                _material = new Material(shader);
            }
            _rings = new LineRenderer[2];
            for (int i = 0; i < _rings.Length; i++)
            {
                GameObject ringObj = new GameObject("RunicStorageSearchRing" + i);
                ringObj.transform.SetParent(_visualRoot.transform, false);
                LineRenderer ring = ringObj.AddComponent<LineRenderer>();
                if (!ring)
                {
                    StopHighlight();
                    return;
                }
                // TryUpdateVisuals writes positions in world coordinates each frame, so the ring
                // objects' own transforms have no effect.
                ring.useWorldSpace = true;
                ring.loop = true;
                ring.positionCount = Segments;
                ring.widthMultiplier = 0.075f;
                if (!ApplyColor(ring, new Color(1f, 0.8f, 0.05f, 1f), new Color(1f, 0.95f, 0.3f, 1f)))
                {
                    StopHighlight();
                    return;
                }
                if (_material != null)
                {
                    ring.sharedMaterial = _material;
                }
                _rings[i] = ring;
            }

            if (!_visualRoot)
            {
                StopHighlight();
                return;
            }
            _light = _visualRoot.AddComponent<Light>();
            if (!_light)
            {
                StopHighlight();
                return;
            }
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.72f, 0.05f);
            // The light reaches three times the ring radius.
            _light.range = _radius * 3f;
            _light.shadows = LightShadows.None;
            // Runs the first frame of animation immediately, so the rings have real positions
            // before the next Update.
            if (!TryUpdateVisuals())
            {
                StopHighlight();
            }
        }

        private void Update()
        {
            if (_stopping)
            {
                return;
            }
            if (Time.unscaledTime >= _expiresAt)
            {
                StopHighlight();
                return;
            }
            if (!TryUpdateVisuals())
            {
                StopHighlight();
            }
        }

        /// <summary>
        /// Rewrites every ring position and the light intensity from the current unscaled time.
        /// Returns false when a piece is missing or anything throws, and callers treat that as a
        /// reason to stop.
        /// </summary>
        private bool TryUpdateVisuals()
        {
            if (!VisualsAreValid())
            {
                return false;
            }
            try
            {
                float now = Time.unscaledTime;
                for (int r = 0; r < _rings.Length; r++)
                {
                    if (!_visualRoot)
                    {
                        return false;
                    }
                    LineRenderer ring = _rings[r];
                    if (!ring)
                    {
                        return false;
                    }
                    // Ring 0 turns one way at 1.8 radians per second, and ring 1 turns the other
                    // way at 2.25.
                    float direction = r == 0 ? 1f : -1f;
                    float rotation = now * (1.8f + r * 0.45f) * direction;
                    // Ring 0 sits 0.35 of the height below the centre and ring 1 sits 0.35 above
                    // it. With a height of 2 and a centre y of 5, they lie at 4.3 and 5.7.
                    float height = _center.y - _height * 0.35f + r * (_height * 0.7f);
                    for (int i = 0; i < Segments; i++)
                    {
                        float angle = (i / (float)Segments) * Mathf.PI * 2f + rotation;
                        // Radial wobble of up to 0.08 units with three waves around the ring; the
                        // vertical offset below adds a wobble of the same size with two waves.
                        float pulse = Mathf.Sin(angle * 3f + now * 4f) * 0.08f;
                        ring.SetPosition(i, new Vector3(_center.x + Mathf.Cos(angle) * (_radius + pulse),
                            height + Mathf.Sin(angle * 2f + now * 3f) * 0.08f,
                            _center.z + Mathf.Sin(angle) * (_radius + pulse)));
                    }
                }
                if (!_light)
                {
                    return false;
                }
                // Intensity swings between 1.25 and 2.15 at five radians per second.
                _light.intensity = 1.7f + Mathf.Sin(now * 5f) * 0.45f;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool VisualsAreValid()
        {
            // Requires exactly two rings, matching what Activate builds.
            if (!_visualRoot || _rings == null || _rings.Length != 2 || !_light)
            {
                return false;
            }
            for (int i = 0; i < _rings.Length; i++)
            {
                if (!_rings[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool ApplyColor(LineRenderer ring, Color start, Color end)
        {
            if (!ring)
            {
                return false;
            }
            try
            {
                ring.startColor = start;
                ring.endColor = end;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only this component; the visuals are cleaned up by OnDestroy once Unity destroys
        /// it.
        /// </summary>
        private void StopHighlight()
        {
            if (_stopping)
            {
                return;
            }
            _stopping = true;
            enabled = false;
            Destroy(this);
        }

        /// <summary>
        /// Runs both when the highlight stops itself and when the host object is destroyed. The
        /// glow object and the material created in Activate are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            _stopping = true;
            enabled = false;
            if (_visualRoot)
            {
                Destroy(_visualRoot);
            }
            if (_material)
            {
                Destroy(_material);
            }
            _visualRoot = null;
            _rings = null;
            _light = null;
            _material = null;
        }

        internal static void ClearAll()
        {
            // Only instances on active objects are found, in no particular order.
            StorageSearchHighlight[] highlights = FindObjectsByType<StorageSearchHighlight>(FindObjectsSortMode.None);
            for (int i = 0; i < highlights.Length; i++)
            {
                if (highlights[i])
                {
                    highlights[i].StopHighlight();
                }
            }
        }
    }
}
