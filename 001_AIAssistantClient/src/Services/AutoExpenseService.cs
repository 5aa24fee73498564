/*
 * Drives the expense workflow against the backend through the shared ServerlessAPIClient, and
 * keeps the pending-invoice list, the user's selection and a chat-style message log as observable
 * state for the view. Invoice files are checked and uploaded one by one to get URLs, then sent
 * together for OCR, and the list is fetched again afterwards. A bill is started either from chat
 * input or from the current selection. The resulting BillPreview goes to PreviewReady subscribers,
 * and ConfirmBillAsync submits the edited preview and clears the selection. Static helpers turn
 * JsonElement trees into mutable dictionaries so edited values can be patched back into the bill
 * schema.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 智能费控(expense) 本地编排。后端请求走 ServerlessAPIClient.ExpenseRequestAsync；
    /// 发票先逐个上传取得 fileUrl，再把地址列表提交 OCR 识别；
    /// 费用类型等候选数据从后端 GET /options/{source} 动态拉取。
    /// 仅做参数组装/编排,出参原样透传。
    /// </summary>
    public class AutoExpenseService : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared backend client. Each ExpenseRequestAsync call yields a (data, err) pair, and this
        /// class treats a non-null err as failure; UploadInvoiceImageAsync is treated as failed
        /// when it returns null.
        /// </summary>
        private readonly ServerlessAPIClient _sls;

        // 单个发票文件上限 20MB，前端主动拦截避免无效上传
        private const long InvoiceMaxBytes = 20L * 1024 * 1024;

        /// <summary>
        /// Rebuilt from scratch on each RefreshListAsync. Its order is the numbering the chat
        /// commands use, so 「报销第 n 张」 means PendingInvoices[n - 1].
        /// </summary>
        public ObservableCollection<PendingInvoice> PendingInvoices { get; } = new ObservableCollection<PendingInvoice>();
        /// <summary>
        /// Holds invoice ids rather than indexes. A HashSet raises no notifications, so every
        /// change here is followed by SelectionChanged.
        /// </summary>
        public HashSet<string> SelectedIds { get; } = new HashSet<string>();
        public ObservableCollection<ExpenseMessage> Messages { get; } = new ObservableCollection<ExpenseMessage>();

        private bool _isLoadingList;
        /// <summary>
        /// Each flag setter raises PropertyChanged through OnProp, which gets the property name
        /// from CallerMemberName. There is no equality check, so every assignment notifies, even an
        /// unchanged one.
        /// </summary>
        public bool IsLoadingList { get => _isLoadingList; private set { _isLoadingList = value; OnProp(); } }
        private bool _isUploading;
        public bool IsUploading { get => _isUploading; private set { _isUploading = value; OnProp(); } }
        private bool _isSubmitting;
        public bool IsSubmitting { get => _isSubmitting; private set { _isSubmitting = value; OnProp(); } }
        private string _errorMessage;
        public string ErrorMessage { get => _errorMessage; private set { _errorMessage = value; OnProp(); } }

        /// <summary>
        /// SelectionChanged follows any change to SelectedIds, PreviewReady carries a built bill
        /// for review, and ListChanged follows any rebuild or shrink of PendingInvoices.
        /// </summary>
        public event Action SelectionChanged;
        public event Action<BillPreview> PreviewReady;
        public event Action ListChanged;

        public AutoExpenseService(ServerlessAPIClient sls) => _sls = sls;

        // ======================= 列表 =======================

        // 发票详情请求：由订阅方弹出详情。
        public event Action<string> InvoiceDetailRequested;
        /// <summary>
        /// Only forwards the id to subscribers; nothing is fetched here, and with no subscriber the
        /// call does nothing.
        /// </summary>
        public void RequestInvoiceDetail(string invoiceId) => InvoiceDetailRequested?.Invoke(invoiceId);

        // 发票移交请求：由订阅方弹出移交确认。
        public event Action<string> InvoiceTransferRequested;
        public void RequestInvoiceTransfer(string invoiceId) => InvoiceTransferRequested?.Invoke(invoiceId);

        /// <summary>
        /// Replaces the whole list with the server's /invoices array. On error the old list and
        /// selection stay as they were and only ErrorMessage is set.
        /// </summary>
        public async Task RefreshListAsync()
        {
            IsLoadingList = true;
            ErrorMessage = null;
            var (data, err) = await _sls.ExpenseRequestAsync("/invoices", HttpMethod.Get);
            // Cleared before the error check so the loading indicator goes off on both paths.
            IsLoadingList = false;
            if (err != null) { ErrorMessage = err; return; }

            PendingInvoices.Clear();
            // A non-array payload leaves the list empty, and the intersection below then empties
            // the selection too.
            if (data is JsonElement d && d.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in d.EnumerateArray())
                {
                    // Str turns numbers into their raw text, so totalAmount 128.5 arrives as
                    // "128.5". A missing or non-scalar id gives "", and that entry is skipped.
                    string id = Str(it, "invoiceId");
                    if (string.IsNullOrEmpty(id)) continue;
                    // fileUrl 原样透传
                    JsonElement fu;
                    // A JSON null fileUrl reaches the record as null, the same as a missing one.
                    PendingInvoices.Add(new PendingInvoice(id,
                        Str(it, "invoiceNumber"),
                        Str(it, "totalAmount"),
                        Str(it, "original"),
                        it.TryGetProperty("fileUrl", out fu) ? fu.GetString() : null));
                }
            }
            // Drops selected ids whose invoice is no longer listed, so later bill requests only
            // use ids the server still returns.
            SelectedIds.IntersectWith(PendingInvoices.Select(p => p.InvoiceId));
            SelectionChanged?.Invoke();
            ListChanged?.Invoke();
        }

        /// <summary>
        /// Uploads each file separately and collects the URLs that come back, then makes one OCR
        /// request for all of them and reloads the list. Per-file problems are reported in Messages
        /// and skipped. The method stops early only when no file uploaded or OCR itself fails.
        /// </summary>
        public async Task UploadAndOcrAsync(IReadOnlyList<string> filePaths)
        {
            // 防重入：OCR 可能长达数十秒，连点/重复拖入会发起并发上传+OCR 识别
            if (IsUploading) return;
            IsUploading = true;
            ErrorMessage = null;
            // The count announced here includes files that the checks below may still skip.
            AppendAssistant($"正在上传 {filePaths.Count} 张发票并识别…");

            // 文件逐个上传
            var files = new List<object>();
            int idx = 0;
            foreach (var path in filePaths)
            {
                idx++;
                string name = Path.GetFileName(path);
                // The progress suffix appears only for batches: the second of three files gets
                // （2/3）, and a single file gets nothing.
                string tag = filePaths.Count > 1 ? $"（{idx}/{filePaths.Count}）" : "";
                // MimeOf doubles as the format filter. Any extension outside its table maps to
                // application/octet-stream, which the next check treats as unsupported.
                string mime = MimeOf(path);

                // 前置校验：非发票格式 / 超过 20MB 直接跳过并提示，避免无效上传
                if (mime == "application/octet-stream")
                {
                    Logger.Error($"[Expense] 跳过不支持的发票类型 {name} ({mime})");
                    AppendAssistant("· " + name + " 不是支持的发票格式（PDF / jpg / png / webp / bmp），已跳过");
                    continue;
                }
                try
                {
                    // This throws if the file has vanished; the catch below logs it and skips the file.
                    long size = new FileInfo(path).Length;
                    // Compared against 20 × 1024 × 1024 = 20,971,520 bytes; a file of exactly that
                    // size is still accepted.
                    if (size > InvoiceMaxBytes)
                    {
                        Logger.Error($"[Expense] 发票过大 {name} ({size / 1024}KB)");
                        AppendAssistant($"· {name} 超过 {InvoiceMaxBytes / 1024 / 1024}MB，请压缩后重新上传");
                        continue;
                    }
                    // The whole file is read into memory; the size check above caps that at 20MB
                    // per file.
                    byte[] bytes = await File.ReadAllBytesAsync(path);
                    string ext = Path.GetExtension(path).TrimStart('.');
                    if (string.IsNullOrEmpty(ext)) ext = "jpg";
                    Logger.Info($"[Expense] 上传发票{tag} {name} ({bytes.Length / 1024}KB, {mime}) 开始");
                    AppendAssistant("· 正在上传 " + name + tag + "…");
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The upload name is a fresh GUID in N format plus the original extension, so
                    // it does not depend on the local file name. The real name travels separately
                    // as originalFilename.
                    string fileUrl = await _sls.UploadInvoiceImageAsync(bytes, $"expense_{Guid.NewGuid():N}.{ext}", mime);
                    sw.Stop();
                    if (fileUrl != null)
                    {
                        Logger.Info($"[Expense] 上传发票{tag} {name} 成功，耗时 {sw.ElapsedMilliseconds}ms");
                        // The anonymous object's property names become the keys of each item in
                        // the files array of the OCR request.
                        files.Add(new { fileUrl, originalFilename = name, contentType = mime });
                    }
                    else
                    {
                        Logger.Error($"[Expense] 上传发票{tag} {name} 失败（返回空），耗时 {sw.ElapsedMilliseconds}ms");
                        AppendAssistant("· " + name + " 上传失败，请重试");
                    }
                }
                catch (Exception ex)
                {
                    // Catching per file keeps one unreadable or failed file from aborting the rest
                    // of the batch.
                    Logger.Error($"[Expense] 读取/上传失败 {name}: {ex.GetType().Name} {ex.Message}");
                    AppendAssistant("· " + name + " 上传失败：" + ex.Message);
                }
            }

            // Reached when every file was skipped or failed. No OCR call is made, and IsUploading
            // must be released here because the normal reset comes after OCR.
            if (files.Count == 0)
            {
                IsUploading = false;
                ErrorMessage = "发票上传失败，请检查网络后重试";
                AppendAssistant("发票上传失败，请检查网络后重试。");
                return;
            }

            Logger.Info($"[Expense] {files.Count} 张已上传，开始 OCR 识别");
            AppendAssistant($"已上传 {files.Count} 张，正在识别…");
            // OCR识别: 发送图片URL列表
            var ocrSw = System.Diagnostics.Stopwatch.StartNew();
            // One request covers the whole batch; the body is {"files": [...]} built from the
            // anonymous wrapper.
            var (ocrData, ocrErr) = await _sls.ExpenseRequestAsync("/invoice/ocr", HttpMethod.Post,
                new { files });
            ocrSw.Stop();
            // Released before the result is inspected, so both the error return and the success
            // path leave the guard off.
            IsUploading = false;
            Logger.Info($"[Expense] OCR 识别返回，耗时 {ocrSw.ElapsedMilliseconds}ms，err={ocrErr ?? "无"}");
            if (ocrErr != null) { ErrorMessage = ocrErr; AppendAssistant("识别失败：" + ocrErr); return; }

            // 按状态统计：ok 识别成功、exists 已存在、其余失败
            int ok = 0, skipped = 0, failed = 0;
            // Each result element carries a status. For example, statuses ok, exists and error
            // count as 1 recognised, 1 already present and 1 failed, and the failed item's
            // message, if any, is shown with its original name.
            if (ocrData is JsonElement d && d.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in d.EnumerateArray())
                {
                    switch (Str(it, "status"))
                    {
                        case "ok": ok++; break;
                        case "exists": skipped++; break;
                        default:
                            failed++;
                            string msg = Str(it, "message");
                            if (!string.IsNullOrEmpty(msg)) AppendAssistant("· " + Str(it, "original") + "：" + msg);
                            break;
                    }
                }
            }
            var parts = new List<string>();
            if (ok > 0) parts.Add($"识别成功 {ok} 张");
            if (skipped > 0) parts.Add($"已存在 {skipped} 张");
            if (failed > 0) parts.Add($"失败 {failed} 张");
            // 汇总行始终输出一条
            AppendAssistant(parts.Count == 0 ? "识别完成" : string.Join("，", parts));
            // Reloads so newly recognised invoices appear; this also trims SelectedIds and raises
            // both events.
            await RefreshListAsync();
        }


        /// <summary>删除一张待发起发票（POST /invoice/delete）。</summary>
        public async Task DeleteInvoiceAsync(string invoiceId)
        {
            // The response body is ignored and only err decides success; on failure nothing local
            // changes.
            var (_, err) = await _sls.ExpenseRequestAsync("/invoice/delete", HttpMethod.Post, new { invoiceId });
            if (err != null) { ErrorMessage = err; return; }
            // Local removal mirrors the server delete without a reload. An id that is not listed
            // is absorbed by Remove and the null check.
            SelectedIds.Remove(invoiceId);
            var target = PendingInvoices.FirstOrDefault(p => p.InvoiceId == invoiceId);
            if (target != null) PendingInvoices.Remove(target);
            SelectionChanged?.Invoke();
            ListChanged?.Invoke();
        }

        /// <summary>
        /// 拉取候选/选项数据：GET /options/{source}。
        /// query 为可选附加查询参数（空值跳过），结果原样透传，失败返回 null。
        /// </summary>
        public async Task<JsonElement?> FetchOptionsAsync(string source, Dictionary<string, string> query = null)
        {
            // The source is percent-encoded, so a value containing / or ? stays a single path
            // segment.
            string path = "/options/" + Uri.EscapeDataString(source);
            if (query != null && query.Count > 0)
            {
                var qs = new List<string>();
                foreach (var kv in query)
                    if (!string.IsNullOrEmpty(kv.Value)) qs.Add(Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));
                if (qs.Count > 0) path += "?" + string.Join("&", qs);
            }
            var (data, err) = await _sls.ExpenseRequestAsync(path, HttpMethod.Get);
            // Unlike the other calls, this leaves ErrorMessage alone; callers just get null, and
            // the failure goes to the log.
            if (err != null) { Logger.Error("[Expense] options/" + source + " 失败: " + err); return null; }
            return data;
        }

        /// <summary>
        /// 取单张发票详情：GET /invoice/detail?invoiceId=...。
        /// 返回 data 对象，失败返回 null。
        /// </summary>
        public async Task<JsonElement?> GetInvoiceDetailAsync(string invoiceId)
        {
            // An empty id returns null without a request and without setting ErrorMessage.
            if (string.IsNullOrEmpty(invoiceId)) return null;
            var (data, err) = await _sls.ExpenseRequestAsync("/invoice/detail?invoiceId=" + Uri.EscapeDataString(invoiceId), HttpMethod.Get);
            if (err != null) { ErrorMessage = err; return null; }
            return data;
        }

        /// <summary>
        /// 移交发票：POST /invoice/transfer {invoiceId, userId?, unionId?, employeeNo?}。
        /// 接收对象至少需要 userId / unionId / employeeNo 之一。
        /// 移交成功后：清出勾选 + 从列表移除 + 通知列表变更 + 重拉列表确认。
        /// </summary>
        public async Task<bool> TransferInvoiceAsync(string invoiceId, string userId, string unionId, string employeeNo = null)
        {
            if (string.IsNullOrEmpty(invoiceId)) { ErrorMessage = "invoiceId 不能为空"; return false; }
            // At least one recipient identifier is required, and any combination of the three may
            // be sent.
            if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(unionId) && string.IsNullOrEmpty(employeeNo))
            { ErrorMessage = "请选择移交对象"; return false; }
            // A dictionary is used so that empty identifiers are omitted from the JSON rather than
            // sent as null or "".
            var payload = new Dictionary<string, object> { ["invoiceId"] = invoiceId };
            if (!string.IsNullOrEmpty(userId)) payload["userId"] = userId;
            if (!string.IsNullOrEmpty(unionId)) payload["unionId"] = unionId;
            if (!string.IsNullOrEmpty(employeeNo)) payload["employeeNo"] = employeeNo;
            var (_, err) = await _sls.ExpenseRequestAsync("/invoice/transfer", HttpMethod.Post, payload);
            if (err != null) { ErrorMessage = err; AppendAssistant("移交失败：" + err); return false; }

            // 移交成功，清理本地残留态
            SelectedIds.Remove(invoiceId);
            var target = PendingInvoices.FirstOrDefault(p => p.InvoiceId == invoiceId);
            if (target != null) PendingInvoices.Remove(target);
            SelectionChanged?.Invoke();
            ListChanged?.Invoke();
            // The local removal above updates the view at once; the reload then replaces the list
            // with the server's state and raises the events again.
            await RefreshListAsync();   // 重拉确认
            return true;
        }

        // ======================= 聊天 =======================

        public void HandleUserInput(string raw)
        {
            // Null input is treated as empty, and blank input adds nothing to Messages.
            string text = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(text)) return;
            Messages.Add(new ExpenseMessage { IsUser = true, Text = text });

            // Only text containing 报销, 提交 or 发起 starts a bill; anything else gets the help reply.
            // Matching is plain substring search.
            if (!(text.Contains("报销") || text.Contains("提交") || text.Contains("发起")))
            {
                AppendAssistant("我可以帮你报销发票。右侧勾选发票后点「发起报销」，或直接说「报销第 1、2、3 张」「全部报销」。");
                return;
            }

            List<PendingInvoice> targets = new List<PendingInvoice>();
            // Any of 全部, 所有 or 都 selects every listed invoice, even when numbers are also present.
            if (text.Contains("全部") || text.Contains("所有") || text.Contains("都"))
            {
                targets.AddRange(PendingInvoices);
            }
            else
            {
                // Numbers are 1-based positions in PendingInvoices. For example, 「报销第 1、3 张」 with
                // four invoices picks items 0 and 2, while 0 or 5 would be ignored. ExtractNumbers
                // has already removed repeats.
                foreach (int n in ExtractNumbers(text))
                {
                    if (n >= 1 && n <= PendingInvoices.Count) targets.Add(PendingInvoices[n - 1]);
                }
                // With no usable number, the current checkbox selection is used instead, in list
                // order.
                if (targets.Count == 0 && SelectedIds.Count > 0)
                {
                    targets.AddRange(PendingInvoices.Where(p => SelectedIds.Contains(p.InvoiceId)));
                }
            }

            // Reached when nothing matched and nothing is selected, which includes an empty list.
            if (targets.Count == 0)
            {
                AppendAssistant($"没找到对应的发票。右侧共有 {PendingInvoices.Count} 张待发起发票，请按序号说，比如「报销第 1 张」。");
                return;
            }
            AppendAssistant($"正在为选定的 {targets.Count} 张发票生成报销单预览…");
            // Not awaited, so the reply returns at once; the outcome reaches the view through
            // PreviewReady or ErrorMessage.
            _ = StartBillAsync(targets.Select(t => t.InvoiceId).ToList());
        }

        public Task StartBillForSelectionAsync()
        {
            // Walks PendingInvoices rather than SelectedIds, so ids keep list order and only
            // listed invoices are sent.
            var ids = PendingInvoices.Where(p => SelectedIds.Contains(p.InvoiceId)).Select(p => p.InvoiceId).ToList();
            if (ids.Count == 0) { AppendAssistant("请先在右侧勾选要报销的发票。"); return Task.CompletedTask; }
            AppendAssistant($"正在为勾选的 {ids.Count} 张发票生成报销单预览…");
            return StartBillAsync(ids);
        }

        /// <summary>
        /// Asks the backend to assemble a bill for the ids and wraps the returned object in a
        /// BillPreview. A failure only sets ErrorMessage and adds nothing to Messages.
        /// </summary>
        private async Task StartBillAsync(List<string> invoiceIds)
        {
            var (data, err) = await _sls.ExpenseRequestAsync("/bill/build-bill", HttpMethod.Post,
                new { invoiceIds });
            if (err != null) { ErrorMessage = err; return; }
            // The body must be a JSON object because BillPreview reads sections from it; anything
            // else is reported as bad data.
            if (!(data is JsonElement d && d.ValueKind == JsonValueKind.Object))
            { ErrorMessage = "报销单数据异常"; return; }
            var preview = new BillPreview(d);
            // 诊断：记录解析结果，明细为空时打印原始返回体用于核对后端返回结构
            Logger.Info($"[Expense] build-bill 解析：invoices={preview.InvoiceCount} 张, cost_amount={preview.CostAmount}, billFields={preview.BillFields.Count}");
            if (preview.InvoiceCount == 0) Logger.Info("[Expense] build-bill 返回体(明细为空，排查结构): " + d.GetRawText());
            PreviewReady?.Invoke(preview);
        }

        public async Task<bool> ConfirmBillAsync(BillPreview preview, bool isAutoPass = false)
        {
            if (IsSubmitting) return false;   // 防双击导致重复提交
            IsSubmitting = true;
            // The payload is the preview's original schema with edited values patched in, as built
            // by ToConfirmPayload.
            var payload = preview.ToConfirmPayload();
            // 透传 isAutoPass
            payload["isAutoPass"] = isAutoPass;
            var (data, err) = await _sls.ExpenseRequestAsync("/bill/confirm-bill", HttpMethod.Post, payload);
            // Released right after the request so a failed submit can be retried.
            IsSubmitting = false;
            if (err != null) { ErrorMessage = err; AppendAssistant("提交失败：" + err); return false; }

            string billNo = "";
            // billId may be a number or a string. A number is shown as its raw JSON text, e.g.
            // 10023 becomes "10023", and a missing billId gives the message without a number.
            if (data is JsonElement d && d.ValueKind == JsonValueKind.Object && d.TryGetProperty("billId", out var bn))
                billNo = bn.ValueKind == JsonValueKind.Number ? bn.GetRawText() : (bn.GetString() ?? "");
            AppendAssistant(string.IsNullOrEmpty(billNo)
                ? "报销单已提交，已进入审批流程。"
                : "报销单已提交（单据号 " + billNo + "），已进入审批流程。");
            // 清空勾选并重拉列表，避免已提交的发票继续显示/重复报销
            SelectedIds.Clear();
            SelectionChanged?.Invoke();
            await RefreshListAsync();
            return true;
        }

        // ======================= 勾选/清理 =======================

        public void ToggleSelect(string invoiceId)
        {
            // Remove returns false when the id was absent, so a single call either deselects or
            // selects.
            if (!SelectedIds.Remove(invoiceId)) SelectedIds.Add(invoiceId);
            SelectionChanged?.Invoke();
        }

        public void ClearMessages()
        {
            // Only the chat log and the error are cleared; invoices and selection are untouched.
            Messages.Clear();
            ErrorMessage = null;
        }

        /// <summary>
        /// Every non-user message goes through here, so anything added this way renders as an
        /// assistant reply.
        /// </summary>
        private void AppendAssistant(string text) => Messages.Add(new ExpenseMessage { IsUser = false, Text = text });

        // ======================= 静态工具 =======================

        private static string Str(JsonElement el, string key)
        {
            // Returns "" for non-objects, missing keys and any value that is neither string nor
            // number. A number keeps its raw text, so 1.50 stays "1.50" rather than "1.5".
            return el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v)
                ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : (v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""))
                : "";
        }

        internal static string MimeOf(string path)
        {
            // The extension match ignores case, so .PDF and .Jpeg are recognised. A path without
            // an extension gives "" and falls to the default.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".pdf" => "application/pdf",
                ".bmp" => "image/bmp",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Collects each run of digits as an integer, in first-appearance order and without
        /// repeats; e.g. "报销第 1、2、2 张和 10" gives [1, 2, 10]. A run too large for int fails TryParse
        /// and is dropped.
        /// </summary>
        public static List<int> ExtractNumbers(string text)
        {
            var outList = new List<int>();
            var seen = new HashSet<int>();
            string cur = "";
            // Ends the current digit run. seen.Add is false for a repeat, which keeps that number
            // out of the list.
            void Flush()
            {
                if (cur.Length > 0 && int.TryParse(cur, out int v) && seen.Add(v)) outList.Add(v);
                cur = "";
            }
            foreach (char c in text)
            {
                if (char.IsDigit(c)) cur += c; else Flush();
            }
            // The final flush catches a number at the very end of the text, as in "报销第 3".
            Flush();
            return outList;
        }

        /// <summary>
        /// Recursively converts a JSON object into mutable dictionaries and lists so values can be
        /// overwritten; a non-object root gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> JsonToDict(JsonElement el)
        {
            var d = new Dictionary<string, object>();
            if (el.ValueKind != JsonValueKind.Object) return d;
            foreach (var p in el.EnumerateObject()) d[p.Name] = JsonToObject(p.Value);
            return d;
        }

        private static object JsonToObject(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object: return JsonToDict(el);
                case JsonValueKind.Array: return el.EnumerateArray().Select(JsonToObject).ToList();
                case JsonValueKind.String: return el.GetString();
                // Integers that fit in a long become long, anything else double; e.g. 12 becomes
                // 12L and 12.5 becomes 12.5d. DictNum accepts both.
                case JsonValueKind.Number: return el.TryGetInt64(out long l) ? (object)l : el.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // JSON null and Undefined become a null entry.
                default: return null;
            }
        }

        // ---- 字典值读取辅助 ----

        public static string DictStr(Dictionary<string, object> d, string key)
        {
            // Missing keys and null values read as ""; other values use ToString, so a long 12
            // gives "12".
            return d.TryGetValue(key, out var v) && v != null ? (v.ToString() ?? "") : "";
        }

        public static double? DictNum(Dictionary<string, object> d, string key)
        {
            // Missing or null gives null, as does an unparseable string or any other type such as
            // a nested dictionary.
            if (!d.TryGetValue(key, out var v) || v == null) return null;
            switch (v)
            {
                case double x: return x;
                case long x: return (double)x;
                case int x: return (double)x;
                case string s: return double.TryParse(s, out double dbl) ? (double?)dbl : null;
                default: return null;
            }
        }

        /// <summary>
        /// 把 edits 补丁合并进原始 schema：
        /// 遍历 sections[*].fields（含嵌套分组），按 key 匹配 edits 注入 value / valueLabel。
        /// </summary>
        public static Dictionary<string, object> PatchSchemaValues(JsonElement root, Dictionary<string, (string value, string label)> edits)
        {
            // Works on a mutable copy built by JsonToDict, so the JsonElement itself is never
            // changed.
            var schema = JsonToDict(root);
            // Expects sections to be an object of named sections; any other shape returns the
            // converted schema unpatched.
            if (schema.TryGetValue("sections", out var so) && so is Dictionary<string, object> sections)
            {
                foreach (var sec in sections.Values)
                {
                    if (!(sec is Dictionary<string, object> sd)) continue;
                    if (!sd.TryGetValue("fields", out var fo)) continue;
                    if (!(fo is List<object> fields)) continue;
                    foreach (var f in fields)
                    {
                        // A field is either a plain object, as in a flat section, or a list of
                        // objects, as in one row of a row-based section. Deeper nesting is not
                        // visited.
                        if (f is Dictionary<string, object> field) PatchField(field, edits);
                        else if (f is List<object> group)          // 嵌套分组：逐个字段处理
                        {
                            foreach (var g in group) if (g is Dictionary<string, object> gf) PatchField(gf, edits);
                        }
                    }
                }
            }
            return schema;
        }

        private static void PatchField(Dictionary<string, object> field, Dictionary<string, (string value, string label)> edits)
        {
            // Fields without a string key, or whose key has no edit, are left as they were.
            if (field.TryGetValue("key", out var ko) && ko is string key && edits.TryGetValue(key, out var ev))
            {
                field["value"] = ev.value;
                // A null label leaves any existing valueLabel in place, so only the value changes.
                if (ev.label != null) field["valueLabel"] = ev.label;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnProp([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
