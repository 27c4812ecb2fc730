/*
 * Drives the background colour and click dispatch of one hub button. Initialize must run first to
 * supply the image, collider and base colours. Configure then sets the click and hover callbacks
 * and the interactable flag. Local hover and remote hover are tracked separately. Every state
 * change calls ApplyVisual, which picks one colour by priority: disabled, click flash, local
 * hover, remote hover, then normal. The collider stays enabled only while the button is
 * interactable or AllowHoverWhenDisabled is set, and the object is active.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RepoMarketHub.UI;

public sealed class HubScreenButton : MonoBehaviour
{
    private Image? _background;
    private BoxCollider? _collider;
    private Color _normalColor;
    private Color _hoverColor;
    private Color _disabledColor;
    private bool _interactable = true;
    private Action? _onClick;
    private Action<bool>? _onHover;
    private bool _hovered;
    private bool _remoteHovered;
    /// <summary>
    /// Seconds left in the white click flash. Zero or less means no flash is running.
    /// </summary>
    private float _flashTimer;

    public int SyncId { get; set; } = -1;
    public bool IsScrollableCardButton { get; private set; }
    // Keeps hover feedback visible while the button is disabled.
    public bool AllowHoverWhenDisabled { get; set; }
    public bool IsInteractable => _interactable;
    internal bool IsRemoteHovered => _remoteHovered;

    public void Initialize(
        Image background,
        BoxCollider collider,
        Color normalColor,
        Color hoverColor,
        Color disabledColor,
        bool isScrollableCardButton = false)
    {
        _background = background;
        _collider = collider;
        _normalColor = normalColor;
        _hoverColor = hoverColor;
        _disabledColor = disabledColor;
        IsScrollableCardButton = isScrollableCardButton;
        ApplyVisual();
    }

    public void Configure(
        Action onClick,
        bool interactable = true,
        Color? overrideNormal = null,
        Color? overrideDisabled = null,
        Action<bool>? onHover = null)
    {
        _onClick = onClick;
        _interactable = interactable;
        _onHover = onHover;

        if (overrideNormal.HasValue)
        {
            _normalColor = overrideNormal.Value;
            // Overriding the normal colour also resets the hover colour to 28% of the way toward
            // white. Overriding the disabled colour leaves hover alone.
            _hoverColor = Color.Lerp(_normalColor, Color.white, 0.28f);
        }

        if (overrideDisabled.HasValue)
            _disabledColor = overrideDisabled.Value;

        if (_collider != null)
            _collider.enabled = (interactable || AllowHoverWhenDisabled) && gameObject.activeInHierarchy;

        ApplyVisual();
    }

    public void SetInteractable(bool interactable)
    {
        // When the value is unchanged, the collider and colour are left untouched.
        if (_interactable == interactable)
            return;

        _interactable = interactable;
        if (_collider != null)
            _collider.enabled = (interactable || AllowHoverWhenDisabled) && gameObject.activeInHierarchy;

        ApplyVisual();
    }

    public void SetHovered(bool hovered)
    {
        if (_hovered == hovered)
            return;

        _hovered = hovered;
        ApplyVisual();
        // The callback fires on both hover enter and leave, even while disabled. Remote hover
        // raises no callback.
        _onHover?.Invoke(hovered);
    }

    public void SetRemoteHovered(bool remoteHovered)
    {
        if (_remoteHovered == remoteHovered)
            return;

        _remoteHovered = remoteHovered;
        ApplyVisual();
    }

    public void TriggerClick()
    {
        // Clicks are ignored while disabled or when no callback is set.
        if (!_interactable || _onClick == null)
            return;

        // The flash starts before the callback runs. Update counts it down and repaints once it
        // reaches zero.
        _flashTimer = 0.12f;
        ApplyVisual();
        _onClick();
    }

    private void Update()
    {
        if (_flashTimer <= 0f)
            return;

        _flashTimer -= Time.deltaTime;
        if (_flashTimer <= 0f)
            ApplyVisual();
    }

    private void ApplyVisual()
    {
        if (_background == null)
            return;

        if (!_interactable)
        {
            // While disabled, either kind of hover lightens the colour 16% toward white, but only
            // when AllowHoverWhenDisabled is set.
            _background.color = (_hovered || _remoteHovered) && AllowHoverWhenDisabled
                ? Color.Lerp(_disabledColor, Color.white, 0.16f)
                : _disabledColor;
            return;
        }

        if (_flashTimer > 0f)
        {
            _background.color = Color.white;
            return;
        }

        if (_hovered)
        {
            _background.color = _hoverColor;
            return;
        }

        if (_remoteHovered)
        {
            // Remote hover blends the normal colour 36% toward an amber tone. A local hover takes
            // precedence over it because it is checked first.
            _background.color = Color.Lerp(_normalColor, new Color(1.0f, 0.80f, 0.28f, 1.0f), 0.36f);
            return;
        }

        _background.color = _normalColor;
    }
}
