using UnityEngine;
using UnityEngine.UIElements;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController
    {
        private async void CreateWebAppVersion(MediaData folder)
        {
            if (folder == null || folder.Type != MediaType.Folder) return;

            // 0. Select Destination (Standard Flow)
            string destRoot = "";
            var paths = SFB.StandaloneFileBrowser.OpenFolderPanel("Select Output Folder for WebApp", "", false);
            
            if (paths == null || paths.Length == 0) 
            {
                 return;
            }
            destRoot = paths[0];
            
            if (string.IsNullOrEmpty(destRoot)) return;

            // Template Source
            string templatePath = Path.Combine(Application.dataPath, "AppWeb");
            string samplePath = Path.Combine(Application.dataPath, "IxriTor/ExportSample");

            // Auto-Setup Logic
            // AppWeb が無い場合、ExportSample からの「初回セットアップ」を試行する
            if (!Directory.Exists(templatePath))
            {
                if (Directory.Exists(samplePath))
                {
                    // ExportSample があればセットアップを実施
                    if (!await SetupWebAppTemplateAsync(samplePath, templatePath)) return;
                }
                else
                {
                    // どちらも無い場合はエラー表示
                    ShowErrorDialog("テンプレート 'Assets/IxriTor/AppWeb' が見つかりません。\nまた、作成元の 'ExportSample' も見つかりません。");
                    return;
                }
            }

            // 1. Scan Categories Logic
            // 子フォルダを再帰的に探索し、動画が見つかったフォルダを1つのカテゴリとして扱う
            string sourceRoot = folder.FilePath;
            var categories = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

            // Root files (optional)
            var rootFiles = Directory.GetFiles(sourceRoot, "*.*")
                .Where(f => IsWebAppMediaFile(f))
                .ToList();
            if (rootFiles.Count > 0)
            {
                categories.Add(Path.GetFileName(sourceRoot), rootFiles);
            }

            // Subdirectories
            string[] subDirs = Directory.GetDirectories(sourceRoot);
            foreach (var dir in subDirs)
            {
                ScanCategoriesRecursive(dir, Path.GetFileName(dir), categories);
            }

            if (categories.Count == 0)
            {
                ShowSystemMessage("出力対象の動画フォルダ (またはサブフォルダ) が見つかりません。", 3f);
                return;
            }

            Debug.Log($"[WebAppExport] Scanned {categories.Count} categories.");

            // 2. Validate & Init (Message Logic)
            if (_isTrialMode) { ShowSystemMessage("トライアル版では実行できません (制限機能)", 3.0f); return; }
            if (!_isCreatorMode) { ShowSystemMessage("この機能はクリエイターモード限定です", 3.0f); return; }

            _isExporting = true; if (_statusAnimationCoroutine != null) StopCoroutine(_statusAnimationCoroutine);
            _cancellationTokenSource?.Dispose(); 
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;

            if (_exportDialog != null) 
            {
                _exportDialog.Show(LocalizationManager.Get("Dialog_WebAppExport", "Exporting WebApp..."), () => { if (_cancellationTokenSource != null) _cancellationTokenSource.Cancel(); });
            }

            string outputAppWeb = Path.Combine(destRoot, "AppWeb");
            
            try 
            {
                ShowSystemMessage("テンプレートをコピー中...", 3f);
                await Task.Run(() => CopyDirectory(templatePath, outputAppWeb));
                
                string outVideosRoot = Path.Combine(outputAppWeb, "Videos");
                if (!Directory.Exists(outVideosRoot)) Directory.CreateDirectory(outVideosRoot);
                else CleanDirectory(outVideosRoot);

                // --- PASS 1: Scan & Prepare ---
                int totalItems = categories.Sum(x => x.Value.Count);
                int processed = 0;
                
                // Video Library for Injection (categorized)
                var videoLib = new System.Collections.Generic.List<WebAppExportCategory>();

                foreach (var kvp in categories)
                {
                    string catName = kvp.Key;
                    var videoFiles = kvp.Value;
                    
                    // Determine category source path: the folder its videos are in (a nested
                    // category's name, "Parent - Sub", is no path)
                    string catSourcePath = Path.GetDirectoryName(videoFiles[0]);
                    if (categories.Count == 1 && catName == Path.GetFileName(sourceRoot)) catSourcePath = sourceRoot; // Root files case simplified

                    // Dest Category Dir
                    string destCatPath = Path.Combine(outVideosRoot, catName);
                    if (!Directory.Exists(destCatPath)) Directory.CreateDirectory(destCatPath);

                    // Source Images (Extract for Thumbnails)
                    string sourceImgDir = Path.Combine(catSourcePath, "Thumbnails");
                    if (Directory.Exists(sourceImgDir)) 
                    {
                        try { Directory.Delete(sourceImgDir, true); } catch { }
                    }
                    
                    if (!Directory.Exists(sourceImgDir)) Directory.CreateDirectory(sourceImgDir);

                    var catItems = new System.Collections.Generic.List<WebAppExportItem>();
                    
                    foreach (var vFile in videoFiles)
                    {
                        if (token.IsCancellationRequested) throw new TaskCanceledException();
                        
                        string fName = Path.GetFileName(vFile);
                        string fNameNoExt = Path.GetFileNameWithoutExtension(fName);

                        ShowSystemMessage($"処理中: {catName}/{fName}", 3f);

                        // 1. Generate Thumbnail
                        string thumbName = fNameNoExt + ".jpg";
                        string sourceThumbPath = Path.Combine(sourceImgDir, thumbName);
                        
                        bool success = await GenerateThumbnailFileAsync(vFile, sourceThumbPath);
                        if (!success)
                        {
                            Debug.LogWarning($"Failed to generate thumbnail for {fName}");
                        }

                        // 2. Copy Video
                        string destVideoPath = Path.Combine(destCatPath, fName);
                        await Task.Run(() => File.Copy(vFile, destVideoPath, true));

                        // 3. Copy Thumbnail
                        string destThumbDir = Path.Combine(destCatPath, "Thumbnails");
                        if (!Directory.Exists(destThumbDir)) Directory.CreateDirectory(destThumbDir);
                        string destThumbPath = Path.Combine(destThumbDir, thumbName);
                        if (File.Exists(sourceThumbPath))
                        {
                            await Task.Run(() => File.Copy(sourceThumbPath, destThumbPath, true));
                        }

                        // 4. Gather Data for Library
                        var meta = MetadataManager.Instance.GetMetadata(vFile);
                        string note = (meta != null && !string.IsNullOrEmpty(meta.notes)) ? meta.notes : fName + "( Note未入力 )";
                        string url = (meta != null) ? meta.url : "";
                        // Tags: Comma separated
                        string tags = "";
                        if (meta != null && meta.tags != null && meta.tags.Count > 0)
                        {
                            tags = string.Join(",", meta.tags);
                        }
                        
                        catItems.Add(new WebAppExportItem
                        {
                            f = fName,
                            m = note,
                            u = url,
                            t = tags
                        });
                        
                        processed++;
                        float prog = (float)processed / totalItems;
                        if (_exportDialog != null) _exportDialog.UpdateProgress(prog * 100, $"Processing: {catName}/{fName}");
                    }

                    // Add Category to Library
                    // Section Name format: 【Name】
                    videoLib.Add(new WebAppExportCategory
                    {
                        category = catName,
                        sectionName = $"【{catName}】",
                        items = catItems
                    });
                }

                // 5. Update Messages.js
                string templateJsPath = Path.Combine(templatePath, "Materials/Messages.js");
                string jsContent = "";
                if (File.Exists(templateJsPath)) 
                {
                    // Read from Template to preserve existing values
                    jsContent = await Task.Run(() => File.ReadAllText(templateJsPath, System.Text.Encoding.UTF8));
                }
                else
                {
                    // Fallback if template missing Messages.js
                    jsContent = "const videoLib = [];"; 
                }

                // Replace const videoLib = [...];
                string newVideoLibJson = GenerateVideoLibJs(videoLib);
                // Regex to replace const videoLib = [ ... ];
                string newJsContent = System.Text.RegularExpressions.Regex.Replace(
                    jsContent, 
                    @"const\s+videoLib\s*=\s*\[[\s\S]*?\];", 
                    m => newVideoLibJson // an evaluator: '$' in notes or names is no substitution
                );

                string msgJsPath = Path.Combine(outputAppWeb, "Materials", "Messages.js");
                await Task.Run(() => File.WriteAllText(msgJsPath, newJsContent, System.Text.Encoding.UTF8));

                // 6. Inject Tag Search UI (Dynamic)
                // Extract all tags
                var allTags = new System.Collections.Generic.List<string>();
                foreach (var cat in videoLib)
                {
                    foreach (var item in cat.items)
                    {
                        if (!string.IsNullOrEmpty(item.t))
                        {
                            var splitTags = item.t.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                            foreach (var tag in splitTags) allTags.Add(tag.Trim());
                        }
                    }
                }

                 string primaryTag = "";
                 if (allTags.Count > 0)
                 {
                     var grouped = allTags.GroupBy(x => x);
                     var sortedGroups = grouped.OrderByDescending(g => g.Count());
                     var primaryGroup = sortedGroups.FirstOrDefault();
                     if (primaryGroup != null) primaryTag = primaryGroup.Key;
                 }
                 
                 // Replace the tag search input in index.html with a SELECT element
                 if (!string.IsNullOrEmpty(primaryTag))
                 {
                    string indexHtmlPath = Path.Combine(outputAppWeb, "index.html");
                    if (File.Exists(indexHtmlPath))
                    {
                        string htmlContent = await Task.Run(() => File.ReadAllText(indexHtmlPath, System.Text.Encoding.UTF8));
                        
                        // 1. Replace Input with Select using Regex to catch missing attributes (like value="")
                        // Pattern: <input ... id="tag-search" ... ...>
                        string inputPattern = @"<input[^>]*id=""tag-search""[^>]*>";
                        string replacementSelect = "<select id=\"tag-search\" style=\"padding: 8px; font-size: 16px; border-radius: 4px; border: 1px solid #ccc; width: 200px;\"><option value=\"\">タグで検索 (All)</option></select>";
                        
                        htmlContent = System.Text.RegularExpressions.Regex.Replace(htmlContent, inputPattern, replacementSelect);

                        await Task.Run(() => File.WriteAllText(indexHtmlPath, htmlContent, System.Text.Encoding.UTF8));
                    }
                 }
                
                 // Now inject logic into main.js to populate this select
                 string mainJsPath = Path.Combine(outputAppWeb, "Materials", "main.js");
                 if (File.Exists(mainJsPath))
                 {
                     string mainJsContent = await Task.Run(() => File.ReadAllText(mainJsPath, System.Text.Encoding.UTF8));
                     
                     // Script to populate select element with sorted tags and filter pages on change
                     string injection = @"
    // --- [INJECTED] Dropdown Tag Search Logic ---
    const tagSelect = document.getElementById('tag-search');
    if (tagSelect && tagSelect.tagName === 'SELECT') {
        const allTags = new Set();
        if (typeof tagData !== 'undefined') {
            Object.values(tagData).forEach(tStr => {
                if (tStr) {
                    tStr.split(',').forEach(tag => allTags.add(tag.trim()));
                }
            });
        }
        
        // Sort tags
        const sortedTags = Array.from(allTags).sort();

        // Clear existing (except first) - though usually empty due to HTML replacement match
        // tagSelect.innerHTML = '<option value="""">All Tags</option>'; 
        // (Use localized default from HTML replacement or overwrite)
        tagSelect.innerHTML = '<option value="""">タグで検索 (All)</option>';

        sortedTags.forEach(tag => {
            if (tag) {
                const opt = document.createElement('option');
                opt.value = tag.toLowerCase(); // Use lowercase for value to match search logic
                opt.textContent = tag;
                tagSelect.appendChild(opt);
            }
        });

        tagSelect.addEventListener('change', () => {
            const keyword = tagSelect.value; // Already lowercase from sorting above? No, user might want original case in UI but search is lowercase.
            // value is set to lowercase above.
            
            const pages = document.querySelectorAll('.page');
            pages.forEach((page, index) => {
                if (index >= allVideos.length) return;
                const videoInfo = allVideos[index];
                const videoTags = (tagData[videoInfo.file] || """").toLowerCase().split(',').map(t => t.trim());
                
                if (keyword === """" || videoTags.includes(keyword)) {
                    page.style.display = 'block';
                } else {
                    page.style.display = 'none';
                }
            });
        });
    }
";
                     // Insert before the last closing "});" of main.js
                     int lastBrace = mainJsContent.LastIndexOf("});");
                     if (lastBrace > 0)
                     {
                         mainJsContent = mainJsContent.Insert(lastBrace, injection);
                         await Task.Run(() => File.WriteAllText(mainJsPath, mainJsContent, System.Text.Encoding.UTF8));
                     }
                 }

                ShowSystemMessage("WebApp出力完了しました", 5f);
                System.Diagnostics.Process.Start("explorer.exe", outputAppWeb.Replace("/", "\\"));
            }
            catch (TaskCanceledException) { ShowSystemMessage("出力がキャンセルされました", 3f); }
            catch (System.Exception ex) 
            { 
                Debug.LogError($"WebApp Export Failed: {ex}"); 
                ShowSystemMessage("出力失敗: " + ex.Message, 3f);
            }
            finally
            {
                _isExporting = false;
                if (_exportDialog != null) _exportDialog.Hide();
                
                if (_statusAnimationCoroutine != null) StopCoroutine(_statusAnimationCoroutine);
                _cancellationTokenSource?.Dispose(); 
                _cancellationTokenSource = null;
            }
        }

        // --- Helpers ---

        private async Task<bool> GenerateThumbnailFileAsync(string videoPath, string outputPath)
        {
            try
            {
                string ext = Path.GetExtension(videoPath).ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png")
                {
                    // Image: Copy
                    File.Copy(videoPath, outputPath, true);
                    return true;
                }
                else
                {
                    // Video: FFmpeg Thumbnail
                    string args = $"-y -ss 00:00:01 -i \"{EscapeArg(videoPath)}\" -vframes 1 \"{EscapeArg(outputPath)}\"";
                    await FFmpegWrapper.ExecuteAsync(args);
                    return File.Exists(outputPath);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"Thumbnail Gen Failed: {ex.Message}");
                return false;
            }
        }

        private static string EscapeArg(string s)
        {
            return s == null ? "" : s.Replace("\"", "\\\"");
        }

        private async Task<bool> SetupWebAppTemplateAsync(string samplePath, string templatePath)
        {
            try
            {
                ShowSystemMessage("初回セットアップ: テンプレートを作成中...", 3f);
                await Task.Run(() =>
                {
                    // 1. Copy all contents from Sample to Template
                    CopyDirectory(samplePath, templatePath);
                    
                    // 2. Clean Videos
                    string videosDir = Path.Combine(templatePath, "Videos");
                    if (Directory.Exists(videosDir)) CleanDirectory(videosDir);
                });
                return true;
            }
            catch (System.Exception ex)
            {
                ShowErrorDialog($"テンプレート作成に失敗しました: {ex.Message}");
                return false;
            }
        }

        private bool IsWebAppMediaFile(string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".mp4" || ext == ".mov" || ext == ".avi" || ext == ".webm" || ext == ".jpg" || ext == ".jpeg" || ext == ".png";
        }

        private string GenerateVideoLibJs(System.Collections.Generic.List<WebAppExportCategory> lib)
        {
             System.Text.StringBuilder sb = new System.Text.StringBuilder();
             sb.AppendLine("const videoLib = [");
             
             for (int i = 0; i < lib.Count; i++)
             {
                 var cat = lib[i];
                 string catName = cat.category;
                 string sectionName = cat.sectionName;
                 var items = cat.items;
                 
                 sb.AppendLine("    {");
                 sb.AppendLine($"        category: \"{EscapeJs(catName)}\",");
                  sb.AppendLine($"        sectionName: \"{EscapeJs(sectionName)}\",");
                 sb.AppendLine("        items: [");
                 
                 var itemLines = new System.Collections.Generic.List<string>();
                 foreach (var item in items)
                 {
                     itemLines.Add($"            {{ f: \"{EscapeJs(item.f)}\", m: \"{EscapeJs(item.m)}\", u: \"{EscapeJs(item.u)}\", t: \"{EscapeJs(item.t)}\" }}");
                 }
                 sb.AppendLine(string.Join(",\n", itemLines));
                 
                 sb.AppendLine("        ]");
                 sb.Append("    }");
                 if (i < lib.Count - 1) sb.Append(",");
                 sb.AppendLine();
             }
             
             sb.Append("];");
             return sb.ToString();
        }

        private string EscapeJs(string s)
        {
             if (string.IsNullOrEmpty(s)) return "";
             return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
        }

        private void ShowConfirmationDialogWithCancel(string message, UnityEngine.Events.UnityAction onConfirm, UnityEngine.Events.UnityAction onCancel)
        {
            var root = _uiDocument.rootVisualElement;
            var overlay = new VisualElement();
            overlay.style.position = Position.Absolute;
            overlay.style.top = 0; overlay.style.bottom = 0; overlay.style.left = 0; overlay.style.right = 0;
            overlay.style.backgroundColor = new Color(0,0,0,0.8f);
            overlay.style.alignItems = Align.Center; overlay.style.justifyContent = Justify.Center;

            var box = new VisualElement();
            box.style.backgroundColor = new Color(0.2f,0.2f,0.2f);
             box.style.paddingTop = 20; box.style.paddingBottom = 20; box.style.paddingLeft = 20; box.style.paddingRight = 20;
            box.style.borderTopWidth = 1; box.style.borderBottomWidth = 1; box.style.borderLeftWidth = 1; box.style.borderRightWidth = 1;
            box.style.borderTopColor = Color.gray;
            box.style.borderBottomColor = Color.gray;
            box.style.borderLeftColor = Color.gray;
            box.style.borderRightColor = Color.gray;
            box.style.width = 400;

            var label = new Label(message);
            label.style.fontSize = 14;
            label.style.marginBottom = 20;
            label.style.whiteSpace = WhiteSpace.Normal;
            
            var btnGroup = new VisualElement();
            btnGroup.style.flexDirection = FlexDirection.Row;
            btnGroup.style.justifyContent = Justify.SpaceAround;
            
            var yesBtn = new Button(() => {
                 if(root.Contains(overlay)) root.Remove(overlay);
                 onConfirm?.Invoke();
            }) { text = "Yes" };
            yesBtn.style.width = 100;
            yesBtn.style.backgroundColor = new Color(0.2f,0.5f,0.2f);
            
            var noBtn = new Button(() => {
                 if(root.Contains(overlay)) root.Remove(overlay);
                 onCancel?.Invoke();
            }) { text = "No" };
            noBtn.style.width = 100;
            
            btnGroup.Add(yesBtn);
            btnGroup.Add(noBtn);
            
            box.Add(label);
            box.Add(btnGroup);
            overlay.Add(box);
            root.Add(overlay);
        }

        private void ScanCategoriesRecursive(string currentDir, string categoryName, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> result)
        {
             try 
             {
                // Check exclusions
                string folderName = Path.GetFileName(currentDir);
                // 除外フォルダチェック (Thumbnail, Images, AppWeb, 隠しフォルダ等はスキップ)
                if (folderName.Equals("Thumbnails", System.StringComparison.OrdinalIgnoreCase) || 
                    folderName.Equals("Images", System.StringComparison.OrdinalIgnoreCase) ||
                    folderName.Equals("AppWeb", System.StringComparison.OrdinalIgnoreCase) ||
                    folderName.StartsWith(".")) return; // Exclude hidden/thumbs

                // 1. Check CURRENT folder for videos
                var videos = Directory.GetFiles(currentDir, "*.*")
                            .Where(f => IsWebAppMediaFile(f))
                            .ToList();
                
                if (videos.Count > 0)
                {
                    // Add to specific category name
                    if (!result.ContainsKey(categoryName)) result.Add(categoryName, videos);
                    else result[categoryName].AddRange(videos);
                }
                
                // 2. Recurse into SUBFOLDERS
                var subDirs = Directory.GetDirectories(currentDir);
                foreach (var subDir in subDirs)
                {
                    string subFolderName = Path.GetFileName(subDir);
                    
                    // Subfolders become their own category: "Parent - Sub"
                    ScanCategoriesRecursive(subDir, categoryName + " - " + subFolderName, result);
                }
             }
             catch (System.Exception ex) 
             {
                 Debug.LogWarning($"[WebAppExport] Scan Error in {currentDir}: {ex.Message}");
             }
        }
    }
}
