namespace App.Serialization;

using System;

/// <summary>
/// Display values that are not nullable default to 0 or false, so scale is 0 unless set. Nullable
/// options start null, which lets a reader tell unset from explicit.
/// </summary>
internal sealed class Options2
{
    private double originX;
    private double originY;
    private double scale;
    private double rotation;
    private string label;
    private bool isLocked;
    private bool isHidden;
    private int zOrder;
    private bool isSelected;
    private bool? isEnabled;
    private bool? isDefault;
    private double? opacity;
    private double? lineWidth;
    private Guid? colorKey;

    public double GetOriginX() => originX;
    public void SetOriginX(double value) => originX = value;

    public double GetOriginY() => originY;
    public void SetOriginY(double value) => originY = value;

    public double GetScale() => scale;
    public void SetScale(double value) => scale = value;

    public double GetRotation() => rotation;
    public void SetRotation(double value) => rotation = value;

    public string GetLabel() => label;
    public void SetLabel(string value) => label = value;

    public bool GetIsLocked() => isLocked;
    public void SetIsLocked(bool value) => isLocked = value;

    public bool GetIsHidden() => isHidden;
    public void SetIsHidden(bool value) => isHidden = value;

    public int GetZOrder() => zOrder;
    public void SetZOrder(int value) => zOrder = value;

    public bool GetIsSelected() => isSelected;
    public void SetIsSelected(bool value) => isSelected = value;

    public bool? GetIsEnabled() => isEnabled;
    /// <summary>
    /// SetColorKey is overloaded by type: bool? stores isEnabled, double? stores opacity and Guid?
    /// stores colorKey. SetIsDefault with double? stores lineWidth.
    /// </summary>
    public void SetColorKey(bool? value) => isEnabled = value;

    public bool? GetIsDefault() => isDefault;
    public void SetIsDefault(bool? value) => isDefault = value;

    public double? GetOpacity() => opacity;
    public void SetColorKey(double? value) => opacity = value;

    public double? GetLineWidth() => lineWidth;
    public void SetIsDefault(double? value) => lineWidth = value;

    public Guid? GetColorKey() => colorKey;
    public void SetColorKey(Guid? value) => colorKey = value;
}
