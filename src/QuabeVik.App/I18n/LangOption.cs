namespace QuabeVik.App.I18n;

/// <summary>语言选项：<c>Code</c> = BCP-47 代码（如 "zh-CN"），
/// <c>Display</c> = 显示名（如 "简体中文"）。</summary>
public record LangOption(string Code, string Display);
