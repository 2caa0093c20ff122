using System.Collections.Concurrent;
using ElraNex.Core.Persistence;

namespace ElraNex.Core.Settings;

/// <summary>公式绘制排版常量（跨平台可测）。</summary>
public static class FormulaTypography
{
    /// <summary>求和 Σ/积分 ∫/根号 √ 等大号符号相对基础字号的放大（参考 STIX 大算子）。</summary>
    public const double LargeOperatorScale = 2.1;

    /// <summary>上下标相对基础字号的放大（轻量排版，参考教材 ~0.75）。</summary>
    public const double ScriptScale = 0.78;

    /// <summary>指数 / 根指数。</summary>
    public const double SuperscriptScale = 0.62;

    /// <summary>下标。</summary>
    public const double SubscriptScale = 0.72;

    /// <summary>根号小指数（n 次方根）。</summary>
    public const double RootIndexScale = 0.72;

    /// <summary>上标底边相对基线的抬升比例（× script size）。</summary>
    public const double SuperscriptRise = 0.18;

    /// <summary>下标顶边相对基线的下移比例（× script size）。</summary>
    public const double SubscriptDrop = 0.28;

    /// <summary>上/下标水平回收：上下标相对基值的横向内缩（× script size）。</summary>
    public const double ScriptPullIn = 0.18;

    /// <summary>根号小指数左内缩（× script size）。</summary>
    public const double RootIndexInset = 0.12;

    /// <summary>根号小指数抬升（× script size）。</summary>
    public const double RootIndexRaise = 0.05;

    /// <summary>分数线与上下操作数的距离（× font size）。</summary>
    public const double FractionBarGap = 0.16;

    /// <summary>分数线最小留白（像素）。</summary>
    public const double FractionBarGapMin = 3.0;

    /// <summary>分数线两侧露出宽度（× font size）。</summary>
    public const double FractionBarOverhang = 0.14;

    /// <summary>分数块左右留白（× font size）。</summary>
    public const double FractionSidePad = 0.18;

    /// <summary>小括号 / 方括号 / 花括号相对基础字号的放大（仅图元绘制）。</summary>
    public const double FenceScale = 1.35;

    /// <summary>方括号 / 花括号内容距边框距离。</summary>
    public const double FenceContentPad = 0.06;

    /// <summary>绝对值内容相对边线再缩进量。</summary>
    public const double AbsFenceContentPad = 0.02;

    /// <summary>辅助项起始占位基准（0.85 × 基础字号）。</summary>
    public const double PlaceholderScale = 0.85;

    /// <summary>取消线靛墨灰（Tailwind Slate 400）。</summary>
    public const byte CancelInkR = 122;
    /// <summary>
    /// With CancelInkR, these are the green and blue channels of the cancel-line colour, each
    /// limited to 0–255 by the byte type.
    /// </summary>
    public const byte CancelInkG = 132;
    public const byte CancelInkB = 148;

    /// <summary>大号运算符 / 根号等参与「大尺寸 + 上下标」规则的文本。</summary>
    public static bool IsLargeOperatorGlyph(string text) => text switch
    {
        "Π" or "Σ" or "∏" or "∑" or "√" or "∫" or "∬" or "∭" => true,
        _ => false,
    };
}
