/*
 * Turns string dictionaries from a web bridge into typed payloads for attaching an asset, jumping
 * to a navigation target, and previewing a file. Each Parse trims values and returns null when a
 * required field is missing or invalid. Every URL goes through HttpOrNull, so only absolute http
 * or https addresses survive, in normalized form. Attach and preview requests can then be
 * converted into AssetItem instances.
 */
using System;
using System.Collections.Generic;

namespace AIAssistantClient.Models;

/// <summary>附加生成资产的请求载荷。</summary>
public sealed record AssetAttachRequest(
    string Kind,
    string RefId,
    string Title,
    string? ThumbUrl,
    string? OutputUrl)
{
    public static AssetAttachRequest? Parse(IReadOnlyDictionary<string, string> p)
    {
        // Missing keys and null values both become an empty string, so the checks below only need
        // to test Length.
        string Get(string k) => p.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
        var kind = Get("kind");
        var refId = Get("refId");
        // Kind and refId are both required; for example, {kind:"image", refId:" "} trims refId to
        // empty and yields null.
        if (kind.Length == 0 || refId.Length == 0) return null;
        var title = Get("title");
        // An empty title falls back to refId. Thumbnail and output URLs that are not http or https
        // become null instead of failing the whole parse.
        return new AssetAttachRequest(
            kind, refId,
            title.Length == 0 ? refId : title,
            AssetBridgeUrls.HttpOrNull(Get("thumbUrl")),
            AssetBridgeUrls.HttpOrNull(Get("outputUrl")));
    }

    /// <summary>
    /// Only this conversion sets Attachable to true; the preview conversion leaves it unset.
    /// </summary>
    public AssetItem ToAssetItem() => new()
    {
        Kind = Kind,
        RefId = RefId,
        Title = Title,
        ThumbUrl = ThumbUrl,
        OutputUrl = OutputUrl,
        Attachable = true,
    };
}

/// <summary>分类跳转目标载荷。</summary>
public sealed record AssetNavTarget(
    AssetNavTargetKind Kind,
    string? DocId = null,
    string? ThreadId = null,
    string? BlockId = null,
    string? TenantCode = null,
    string? Url = null,
    string? CanvasId = null,
    string? TaskId = null,
    int? ResultIndex = null)
{
    public static AssetNavTarget? Parse(IReadOnlyDictionary<string, string> p)
    {
        string Get(string k) => p.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
        // Opt maps a value that is empty after trimming to null, so optional fields are stored as
        // null rather than "".
        string? Opt(string k) { var v = Get(k); return v.Length == 0 ? null : v; }

        // The target key is matched exactly and untrimmed, so "Report" or " report" fall through
        // to null. cloud_doc needs a docId, and canvas needs a canvasId. report needs an http(s)
        // URL whose path starts with /r/; new Uri cannot throw here because the URL is already a
        // normalized AbsoluteUri. design always succeeds, but resultIndex is kept only when a
        // taskId exists and the index parses as a non-negative int, so taskId=t1 with
        // resultIndex=-1 gives a null index.
        return (p.TryGetValue("target", out var target) ? target : "") switch
        {
            "cloud_doc" when Get("docId") is { Length: > 0 } doc =>
                new AssetNavTarget(AssetNavTargetKind.CloudDoc, doc,
                    ThreadId: Opt("threadId"), BlockId: Opt("blockId"),
                    TenantCode: Opt("tenantCode"),
                    Url: AssetBridgeUrls.HttpOrNull(Get("url"))),
            "report" when AssetBridgeUrls.HttpOrNull(Get("url")) is { } url &&
                          new Uri(url).AbsolutePath.StartsWith("/r/", StringComparison.Ordinal) =>
                // 只接受 /r/<code> 报告页面,防止 url= 变成任意站点 DOM 提取口。
                new AssetNavTarget(AssetNavTargetKind.Report, Url: url),
            "design" => new AssetNavTarget(AssetNavTargetKind.Design, TaskId: Opt("taskId"),
                ResultIndex: Opt("taskId") is not null && int.TryParse(Get("resultIndex"), out var idx) && idx >= 0
                    ? idx
                    : null),
            "canvas" when Opt("canvasId") is { } canvas => new AssetNavTarget(AssetNavTargetKind.Canvas, CanvasId: canvas),
            _ => null,
        };
    }
}

/// <summary>文件预览请求载荷。</summary>
public sealed record AssetFilePreviewRequest(
    string Url,
    string Name,
    string Kind,
    string RefId)
{
    public static AssetFilePreviewRequest? Parse(IReadOnlyDictionary<string, string> p)
    {
        string Get(string k) => p.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
        var url = AssetBridgeUrls.HttpOrNull(Get("url"));
        // A preview cannot be built without an http or https URL.
        if (url == null) return null;
        var name = Get("name");
        // An empty name becomes "文件", while kind and refId may stay empty strings.
        return new AssetFilePreviewRequest(url, name.Length == 0 ? "文件" : name, Get("kind"), Get("refId"));
    }

    /// <summary>
    /// Name becomes Title and the URL becomes OutputUrl; no thumbnail is set.
    /// </summary>
    public AssetItem ToAssetItem() => new()
    {
        Kind = Kind,
        RefId = RefId,
        Title = Name,
        OutputUrl = Url,
    };
}

public static class AssetBridgeUrls
{
    /// <summary>
    /// 只接受 http/https 绝对 URL,并**规范化为 <c>Uri.AbsoluteUri</c>**(百分号编码化)。
    /// </summary>
    public static string? HttpOrNull(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) return null;
        return u.Scheme is "https" or "http" ? u.AbsoluteUri : null;
    }
}
