/*
 * Builds the menu of actions offered for a set of selected files, picking items by menu mode and
 * by the single kind the selection resolves to. Actions hands off to Convert, Tools or FileActions
 * and trims the result to MaxPlanets. Each OrbitAction pairs a title with an ActionWork delegate
 * that takes the file paths and returns an ActionResult. PerFile, Edit and EditAll build most of
 * these delegates: they run the files one after another and gather the output paths in input
 * order. Interactive items first ask one of the host's editors for a value, then run the work
 * under H.Track with a progress title.
 */
using ImageMagick;

namespace GarroRex;

/// <summary>The menu a planet click opens - the files' type decides what is offered.</summary>
public static class ActionCatalog
{
	/// <summary>
	/// MaxPlanets is the hard cap applied by Actions; items past it are cut, not paged.
	/// </summary>
	public const int InnerRing = 10, MaxPlanets = 22;
	/// <summary>
	/// Host.Current is read on every access rather than cached, so the delegates below use
	/// whichever host is current when they run, not when the menu was built.
	/// </summary>
	static IHost H => Host.Current;

	/// <summary>
	/// One action per output format, offered only while that format is not already what
	/// the file is - a file is never converted to its own kind.
	/// </summary>
	public static List<OrbitAction> Actions(
		OrbitMode mode, IReadOnlyList<string> files)
	{
		// One kind stands for the whole selection, so every branch below assumes all files can
		// take the same actions.
		var kind = FileKinds.Of(files);
		var list = mode switch
		{
			OrbitMode.Convert => Convert(kind, files),
			OrbitMode.Tools => Tools(kind, files),
			_ => FileActions(),
		};
		// Take keeps the first 22 items, so order in each builder sets priority. The single-image
		// list has 7 leading items, 11 shared ones and 4 presets, which is exactly 22, so one more
		// item there would push out the last preset.
		return list.Take(MaxPlanets).ToList();
	}

	static List<OrbitAction> Convert(FileKind kind, IReadOnlyList<string> files)
	{
		// the formats ARE the ring: one planet per way out instead of one per
		// conversion kind to hunt through
		var current = files.Select(FileKinds.Ext).ToHashSet();
		// Is holds only when every file has the same extension and it is one of exts. A mixed
		// selection such as {png, jpg} has two extensions, so Is is false, Not is true, and every
		// target format is offered.
		bool Is(params string[] exts) => current.Count == 1 && exts.Contains(current.First());
		bool Not(params string[] exts) => !Is(exts);
		switch (kind)
		{
			case FileKind.Image:
				// The extra arguments are alias extensions: a .jpeg file hides JPG, .tif hides
				// TIFF and .heif hides HEIC, just as the primary extension does.
				var list = ImageFormats.All
					.Where(f => Not(f.Ext, f.Ext == "jpg" ? "jpeg" : "",
						f.Ext == "tiff" ? "tif" : "", f.Ext == "heic" ? "heif" : ""))
					.Select(f => new OrbitAction("Convert to " + f.Label,
						PerFile(u => ImageTools.Convert(u, f))) { Badge = f.Label })
					.ToList();
				// GIF-to-MP4 goes to the front only when every selected file is a GIF.
				if (Is("gif"))
					list.Insert(0, new OrbitAction("Convert to MP4",
						PerFile(MediaTools.GifToVideo)) { Badge = "MP4" });
				return list;
			case FileKind.Video:
				var video = new List<OrbitAction>();
				// The foreach variable is fresh on each pass, so each lambda captures its own
				// format and does not end up converting everything to the last one.
				foreach (var e in new[] { "mp4", "mov", "m4v", "mkv", "webm", "avi", "wmv" })
					if (Not(e))
						video.Add(new OrbitAction("Convert to " + e.ToUpperInvariant(),
							PerFile(u => MediaTools.ConvertVideo(u, e))) { Badge = e.ToUpperInvariant() });
				// The GIF and MP3 outputs are offered for every video selection because neither
				// can be the source video's own extension.
				video.Add(new OrbitAction("Make a GIF", PerFile(MediaTools.Gif)) { Badge = "GIF" });
				video.Add(new OrbitAction("Audio as MP3", PerFile(u => AudioTools.Convert(u, "mp3"))) { Badge = "MP3" });
				return video;
			case FileKind.Audio:
				// aif and oga act as aliases, so an .aif file hides AIFF and an .oga file hides
				// OGG.
				return new[] { "mp3", "m4a", "wav", "flac", "ogg", "opus", "aiff", "wma" }
					.Where(e => Not(e, e == "aiff" ? "aif" : "", e == "ogg" ? "oga" : ""))
					.Select(e => new OrbitAction("Convert to " + e.ToUpperInvariant(),
						PerFile(u => AudioTools.Convert(u, e))) { Badge = e.ToUpperInvariant() }).ToList();
			case FileKind.Pdf:
				// The source is a PDF and no target here is PDF, so the list needs no filtering.
				return new()
				{
					new("Word document", PerFile(u => PdfTools.ToDocument(u, DocFormat.Docx))) { Badge = "DOCX" },
					new("PowerPoint slides", PerFile(PdfTools.ToPptx)) { Badge = "PPTX" },
					new("Excel sheet", PerFile(PdfTools.ToXlsx)) { Badge = "XLSX" },
					new("Pages as JPG (300 dpi)", PerFile(u => PdfTools.ToImages(u, ImageFormats.Jpg))) { Badge = "JPG" },
					new("Pages as PNG (300 dpi)", PerFile(u => PdfTools.ToImages(u, ImageFormats.Png))) { Badge = "PNG" },
					new("E-book", PerFile(u => PdfTools.ToDocument(u, DocFormat.Epub))) { Badge = "EPUB" },
					new("Plain text", PerFile(PdfTools.ToText)) { Badge = "TXT" },
					new("Markdown", PerFile(u => PdfTools.ToDocument(u, DocFormat.Md))) { Badge = "MD" },
				};
			case FileKind.Document:
				// .markdown hides Markdown and .htm hides HTML, in addition to each format's own
				// extension from DocFormats.Ext.
				return new[] { DocFormat.Docx, DocFormat.Md, DocFormat.Txt, DocFormat.Epub,
					DocFormat.Html, DocFormat.Pdf, DocFormat.Rtf, DocFormat.Odt }
					.Where(f => Not(DocFormats.Ext(f), f == DocFormat.Md ? "markdown" : "",
						f == DocFormat.Html ? "htm" : ""))
					.Select(f => new OrbitAction("Convert to " + DocFormats.Label(f),
						PerFile(u => DocumentTools.Convert(u, f))) { Badge = DocFormats.Label(f) }).ToList();
			case FileKind.Epub:
				// None of these targets is EPUB, so every one is always offered.
				return new[] { DocFormat.Pdf, DocFormat.Docx, DocFormat.Txt,
					DocFormat.Md, DocFormat.Html, DocFormat.Rtf }
					.Select(f => new OrbitAction("Convert to " + DocFormats.Label(f),
						PerFile(u => DocumentTools.Convert(u, f))) { Badge = DocFormats.Label(f) }).ToList();
			case FileKind.Slides:
				// Every SlideFormat value is offered without filtering; only the PDF target gets a
				// different label wording.
				return Enum.GetValues<SlideFormat>().Select(f => new OrbitAction(
					f == SlideFormat.Pdf ? "Convert to PDF" : "Slides as " + f.ToString().ToUpperInvariant(),
					PerFile(u => SlideTools.Convert(u, f))) { Badge = f.ToString().ToUpperInvariant() }).ToList();
			case FileKind.Spreadsheet:
				// The lowercased enum name is compared with the extension, so a format is hidden
				// only when its name spells its extension exactly.
				return Enum.GetValues<SheetFormat>()
					.Where(f => Not(f.ToString().ToLowerInvariant()))
					.Select(f => new OrbitAction("Convert to " + f.ToString().ToUpperInvariant(),
						PerFile(u => SheetTools.Convert(u, f))) { Badge = f.ToString().ToUpperInvariant() }).ToList();
			case FileKind.Subtitle:
				// The TXT target writes a transcript, so it is labeled differently from the two
				// subtitle formats.
				return new[] { "srt", "vtt", "txt" }.Where(e => Not(e)).Select(e => new OrbitAction(
					e == "txt" ? "Transcript (TXT)" : "Convert to " + e.ToUpperInvariant(),
					PerFile(u => SubtitleTools.Convert(u, e))) { Badge = e.ToUpperInvariant() }).ToList();
			case FileKind.Archive:
				// Extract always comes first; the repack targets follow it.
				var archive = new List<OrbitAction>
				{
					new("Extract", PerFile(ArchiveTools.Extract)) { Icon = "package-variant" },
				};
				// The GZIP target writes tgz, and a selection of .gz files also hides it.
				foreach (var (label, format) in new[] { ("ZIP", "zip"), ("TAR", "tar"), ("GZIP", "tgz") })
					if (Not(format, format == "tgz" ? "gz" : ""))
						archive.Add(new OrbitAction("Convert to " + label,
							PerFile(u => ArchiveTools.Repack(u, format))) { Badge = label });
				return archive;
			default:
				// Kinds without a case get an empty menu.
				return [];
		}
	}

	static List<OrbitAction> Tools(FileKind kind, IReadOnlyList<string> files)
	{
		// Images switch to a separate list for more than one file; video, audio and PDF only lose
		// the Info item. Any other kind has no tools.
		return kind switch
		{
			FileKind.Image => files.Count == 1 ? SingleImageTools() : MultiImageTools(),
			FileKind.Video => DropInfoIfMultiple(VideoTools(files), files),
			FileKind.Audio => DropInfoIfMultiple(AudioToolList(files), files),
			FileKind.Pdf => DropInfoIfMultiple(PdfToolList(files), files),
			_ => [],
		};
	}

	static List<OrbitAction> SingleImageTools()
	{
		var list = new List<OrbitAction>
		{
			RemoveBackground, CompressDialog,
			new("Crop…", Edit<PixelRect>("Cropping", f => H.Editors.Crop(f), ImageTools.Crop)) { Icon = "crop", Interactive = true },
			new("Adjust…", Edit<PhotoAdjustments>("Adjusting", f => H.Editors.Adjust(f), ImageTools.Adjust)) { Icon = "tune-variant", Interactive = true },
			new("Annotate…", Edit<Annotations>("Annotating", f => H.Editors.Annotate(f, false), ImageTools.ApplyAnnotations)) { Icon = "draw", Interactive = true },
			new("Redact…", Edit<Annotations>("Redacting", f => H.Editors.Annotate(f, true), ImageTools.ApplyAnnotations)) { Icon = "rectangle", Interactive = true },
			new("New background…", Edit<BackgroundFill>("Replacing background", f => H.Editors.Background(f), ImageTools.ReplaceBackground)) { Icon = "image-filter-hdr", Interactive = true },
			Resize50, ExtractText, InfoAction, StripImage, CompressImage, Fit1080,
			RotateImage, FlipImage, Mono, ReadCodes, AutoRedact,
		};
		list.AddRange(ImagePresets);
		return list;
	}

	static List<OrbitAction> MultiImageTools()
	{
		// These first two items turn the whole selection into one output file, which is why they
		// appear only for several images.
		var list = new List<OrbitAction>
		{
			new("Combine into PDF", async urls => ActionResult.Saved([await Task.Run(() => ImageTools.CombineIntoPdf(urls))]))
				{ Icon = "file-pdf-box" },
			new("Make a collage", async urls => ActionResult.Saved([await Task.Run(() => ImageTools.Collage(urls))]))
				{ Icon = "view-grid-outline" },
			CompressDialog, RemoveBackground, Resize50, Fit1080, ExtractText,
			StripImage, RotateImage, Mono, CompressImage, FlipImage, AutoRedact,
		};
		list.AddRange(ImagePresets);
		return list;
	}

	// -- shared item sets ---------------------------------------------------

	static OrbitAction RemoveBackground => new("Remove background", PerFile(ImageTools.RemoveBackground)) { Icon = "account-box-outline" };
	/// <summary>
	/// Each shared item is a property, so every mention in a list builds a new OrbitAction and no
	/// two lists share an instance.
	/// </summary>
	static OrbitAction Resize50 => new("Resize 50%", PerFile(u => ImageTools.Resize(u, 0.5))) { Icon = "resize" };
	static OrbitAction Fit1080 => new("Fit to 1080 px", PerFile(u => ImageTools.Resize(u, null, 1080))) { Icon = "fit-to-screen-outline" };
	static OrbitAction StripImage => new("Remove metadata", PerFile(ImageTools.StripMetadata)) { Icon = "eye-off-outline" };
	static OrbitAction CompressImage => new("Compress", PerFile(ImageTools.Compress)) { Icon = "arrow-collapse" };
	static OrbitAction RotateImage => new("Rotate right", PerFile(ImageTools.RotateClockwise)) { Icon = "rotate-right" };
	static OrbitAction FlipImage => new("Flip", PerFile(ImageTools.FlipHorizontal)) { Icon = "flip-horizontal" };
	static OrbitAction Mono => new("Black & white", PerFile(ImageTools.Grayscale)) { Icon = "circle-half-full" };

	static OrbitAction AutoRedact => new("Auto-redact faces & info", async urls =>
	{
		var outs = new List<string>();
		int faces = 0, items = 0;
		// Files are redacted one at a time, each off the calling thread, and their face and item
		// counts are added up.
		foreach (var url in urls)
		{
			var r = await Task.Run(() => ImageTools.AutoRedact(url));
			outs.Add(r.Path);
			faces += r.Faces;
			items += r.Items;
		}
		// Counts of zero become null and are dropped below. For example, 1 face and 3 items yield
		// "Redacted 1 face, 3 items", and 0 faces with 2 items yield "Redacted 2 items".
		string[] parts = [faces > 0 ? $"{faces} face{(faces == 1 ? "" : "s")}" : null,
			items > 0 ? $"{items} item{(items == 1 ? "" : "s")}" : null];
		return new ActionResult(
			"Redacted " + string.Join(", ", parts.Where(s => s != null)), outs);
	})
	{ Icon = "auto-fix" };

	/// <summary>
	/// The 1 MB email preset targets 1,000,000 bytes through Compressor with a byte target.
	/// </summary>
	static List<OrbitAction> ImagePresets => new()
	{
		new OrbitAction("Instagram post", PerFile(u => ImageTools.Preset(u, 4, 5, 1080, 1350, "instagram"))) { Badge = "IG" },
		new OrbitAction("Story 9:16", PerFile(u => ImageTools.Preset(u, 9, 16, 1080, 1920, "story"))) { Badge = "9:16" },
		new OrbitAction("Email (1 MB)", PerFile(u => Compressor.Compress(u, new CompressTarget.Bytes(1_000_000)))) { Icon = "email-outline" },
		new OrbitAction("Web (WebP)", PerFile(ImageTools.WebPreset)) { Icon = "web" },
	};

	// -- video --------------------------------------------------------------

	static List<OrbitAction> VideoTools(IReadOnlyList<string> files)
	{
		// The editor-based tools below work on one file only, so they are added only when exactly
		// one file is selected.
		bool single = files.Count == 1;
		var list = new List<OrbitAction>
		{
			CompressDialog,
			new("Smaller, same quality", async urls =>
			{
				// With one file the message is that file's compression summary; with several it is
				// just a count.
				var outs = new List<string>();
				var lines = new List<string>();
				foreach (var url in urls)
				{
					var o = await MediaTools.ShrinkKeepingQuality(url);
					outs.Add(o);
					lines.Add(Compressor.Summary(o, url));
				}
				return new ActionResult(outs.Count == 1 ? lines[0] : $"Saved {outs.Count} files",
					outs);
			}) { Badge = "HQ" },
		};
		// A single video gets the editors; several videos instead get Join inserted at the front.
		if (single)
		{
			list.Add(new OrbitAction("Trim…", Edit<TimeRange>("Trimming", f => H.Editors.Trim(f),
				(f, v) => MediaTools.Trim(f, v))) { Icon = "ray-start-end", Interactive = true });
			// Split and Save frames open the player on the first path only, which is safe here
			// because they are added only for a single file.
			list.Add(new OrbitAction("Split…", async urls =>
				ActionResult.Saved(await H.Editors.Player(urls[0], PlayerMode.Split))) { Icon = "content-cut", Interactive = true });
			list.Add(new OrbitAction("Save frames…", async urls =>
				ActionResult.Saved(await H.Editors.Player(urls[0], PlayerMode.Snapshot))) { Icon = "camera-outline", Interactive = true });
			list.Add(new OrbitAction("Crop…", Edit<PixelRect>("Cropping video", f => H.Editors.CropVideo(f),
				MediaTools.Crop)) { Icon = "crop", Interactive = true });
			// Video redaction is offered only when FFmpeg reports itself available.
			if (FFmpeg.IsAvailable) list.Add(RedactVideo);
		}
		else
			list.Insert(0, new OrbitAction("Join " + files.Count + " videos", async urls
				=> ActionResult.Saved([await MediaTools.Join(urls)])) { Icon = "filmstrip-box-multiple" });
		// These items are added for both single and multiple selections. Speed uses EditAll, so
		// one chosen speed applies to every file.
		list.AddRange(new[]
		{
			new OrbitAction("Speed…", EditAll<double>("Changing speed", () => H.Editors.Speed(),
				MediaTools.ChangeSpeed)) { Icon = "speedometer", Interactive = true },
			new OrbitAction("Mute", PerFile(MediaTools.Mute)) { Icon = "volume-off" },
			InfoAction,
			new OrbitAction("Compress to 1080p", PerFile(u => MediaTools.CompressVideo(u, 1080))) { Badge = "1080" },
			new OrbitAction("Compress to 720p", PerFile(u => MediaTools.CompressVideo(u, 720))) { Badge = "720" },
			new OrbitAction("Compress to 480p", PerFile(u => MediaTools.CompressVideo(u, 480))) { Badge = "480" },
			new OrbitAction("Rotate right", PerFile(MediaTools.Rotate)) { Icon = "rotate-right" },
			new OrbitAction("Extract audio", PerFile(u => AudioTools.Convert(u, "m4a"))) { Icon = "waveform" },
			new OrbitAction("Remove metadata", PerFile(MediaTools.StripMetadata)) { Icon = "eye-off-outline" },
			new OrbitAction("Messaging (16 MB)", PerFile(u => Compressor.Compress(u, new CompressTarget.Bytes(16_000_000)))) { Icon = "send-outline" },
		});
		return list;
	}

	// -- audio --------------------------------------------------------------

	static List<OrbitAction> AudioToolList(IReadOnlyList<string> files)
	{
		bool single = files.Count == 1;
		var list = new List<OrbitAction> { CompressDialog };
		if (single)
		{
			list.Add(new OrbitAction("Trim…", Edit<TimeRange>("Trimming", f => H.Editors.Trim(f),
				(f, v) => MediaTools.Trim(f, v))) { Icon = "ray-start-end", Interactive = true });
			// Bleep reuses the trim editor to pick the time range to bleep.
			list.Add(new OrbitAction("Bleep…", Edit<TimeRange>("Bleeping", f => H.Editors.Trim(f),
				(f, v) => AudioTools.Bleep(f, v))) { Icon = "microphone-off", Interactive = true });
		}
		if (FFmpeg.IsAvailable)
			list.Add(new OrbitAction("Audio visualizer", PerFile(MediaTools.Visualize)) { Icon = "waveform" });
		list.AddRange(new[]
		{
			new OrbitAction("Normalize volume", PerFile(AudioTools.Normalize)) { Icon = "tune-vertical" },
			new OrbitAction("Compress (128 kbps)", PerFile(u => AudioTools.Convert(u, "mp3", 128_000, "128k"))) { Badge = "128" },
			new OrbitAction("Compress (64 kbps)", PerFile(u => AudioTools.Convert(u, "mp3", 64_000, "64k"))) { Badge = "64" },
			InfoAction,
		});
		// Channels are probed only for a single file. With several files the value is null, which
		// matches neither 1 nor 2, so both Make mono and Make stereo are offered.
		int? channels = single ? FFmpeg.AudioChannels(files[0]) : null;
		// Count - 3 places the item before the two bitrate items and Info. For a single file with
		// FFmpeg the list has 8 items, so mono goes in at index 5, right after Normalize. Stereo
		// then goes in at index 6 of 9, right after mono.
		if (channels != 1) list.Insert(list.Count - 3, new OrbitAction("Make mono",
			PerFile(u => AudioTools.SetChannels(u, 1))) { Badge = "MONO" });
		if (channels != 2) list.Insert(list.Count - 3, new OrbitAction("Make stereo",
			PerFile(u => AudioTools.SetChannels(u, 2))) { Badge = "ST" });
		return list;
	}

	// -- pdf ----------------------------------------------------------------

	static List<OrbitAction> PdfToolList(IReadOnlyList<string> files)
	{
		var list = new List<OrbitAction> { CompressDialog };
		// One PDF gets the page organizer; several get Merge at the front, which makes a single
		// output.
		if (files.Count == 1)
			list.Add(new OrbitAction("Organize pages…",
				Edit<List<PageEdit>>("Organizing pages", f => H.Editors.Organize(f), PdfTools.Organize))
				{ Icon = "view-grid-plus-outline", Interactive = true });
		else
			list.Insert(0, new OrbitAction($"Merge {files.Count} PDFs",
				async urls => ActionResult.Saved([await Task.Run(() => PdfTools.Merge(urls))])) { Icon = "layers-outline" });
		list.AddRange(new[]
		{
			new OrbitAction("Redact sensitive info", PerFile(PdfTools.Redact)) { Icon = "shield-lock-outline" },
			new OrbitAction("Split pages", PerFile(PdfTools.Split)) { Icon = "file-document-multiple-outline" },
			new OrbitAction("Rotate pages", PerFile(PdfTools.RotatePages)) { Icon = "rotate-right" },
			new OrbitAction("Extract text", PerFile(PdfTools.ToText)) { Icon = "text-recognition" },
			InfoAction,
			new OrbitAction("Remove metadata", PerFile(PdfTools.StripMetadata)) { Icon = "eye-off-outline" },
			new OrbitAction("Compress", PerFile(PdfTools.Compress)) { Icon = "arrow-collapse" },
			ReadCodes,
			new OrbitAction("Email (1 MB)", PerFile(u => Compressor.Compress(u, new CompressTarget.Bytes(1_000_000)))) { Icon = "email-outline" },
		});
		return list;
	}

	// -- shared -------------------------------------------------------------

	static OrbitAction CompressDialog => new("Compress…", async urls =>
	{
		// A single target is asked for once for the whole selection before any work starts. The
		// files are then compressed in order inside one tracked task.
		var target = await H.Editors.CompressTarget(urls);
		string what = urls.Count == 1 ? Path.GetFileName(urls[0]) : $"{urls.Count} files";
		return await H.Track($"Compressing {what}", async () =>
		{
			var outs = new List<string>();
			foreach (var url in urls) outs.Add(await Compressor.Compress(url, target));
			return outs.Count == 1
				? new ActionResult(Compressor.Summary(outs[0], urls[0]), outs)
				: ActionResult.Saved(outs);
		});
	})
	{ Icon = "arrow-collapse-all", Interactive = true };

	static OrbitAction RedactVideo => new("Redact…", async urls =>
	{
		// Only the first file is used; Tools adds this item only for a single video.
		var url = urls[0];
		// The user marks redactions on a still from the middle of the video. The frame's pixel
		// size is read so MediaTools.Redact gets the dimensions the marks were drawn against.
		var frame = await MediaTools.MiddleFrame(url);
		try
		{
			var annotations = await H.Editors.Annotate(frame, true);
			var info = new MagickImageInfo(frame);
			return await H.Track($"Redacting {Path.GetFileName(url)}", async ()
				=> ActionResult.Saved([await MediaTools.Redact(url, annotations,
					(int)info.Width, (int)info.Height)]));
		}
		finally
		{
			// The whole folder holding the frame is deleted, even when the editor or the redaction
			// throws, so MiddleFrame must write the frame into a folder of its own. Errors from
			// the delete are ignored so they do not hide the result or the original exception.
			try { Directory.Delete(Path.GetDirectoryName(frame)!, true); } catch { }
		}
	})
	{ Icon = "rectangle", Interactive = true };

	static OrbitAction InfoAction => new("Info…", async urls =>
	{
		// Only the first file's metadata is edited, which is why DropInfoIfMultiple removes this
		// item for multi-file menus.
		var fields = await H.Editors.Metadata(urls[0]);
		return await H.Track("Saving info", async () =>
			ActionResult.Saved([await MetadataTools.Write(urls[0], fields)]));
	})
	{ Icon = "information-outline", Interactive = true };

	static OrbitAction ExtractText => new("Extract text", async urls =>
	{
		// All files go to ExtractText in one call, and the combined text is put on the clipboard
		// as well as saved.
		var result = await Task.Run(() => ImageTools.ExtractText(urls));
		H.CopyText(result.Text);
		return new ActionResult("Text copied and saved", result.Outputs);
	})
	{ Icon = "text-recognition" };

	static OrbitAction ReadCodes => new("Read QR code", async urls =>
	{
		// Only the first file is scanned. Every code found is copied, one per line.
		var codes = await Task.Run(() => ImageTools.ReadCodes(urls[0]));
		H.CopyText(string.Join("\n", codes));
		// The preview keeps the first 40 characters and adds an ellipsis; a 60-character code
		// shows 40 of them followed by "…".
		string preview = codes[0].Length > 40 ? codes[0][..40] + "…" : codes[0];
		return new ActionResult(codes.Count == 1 ? "Copied: " + preview
			: $"Copied {codes.Count} codes");
	})
	{ Icon = "qrcode-scan" };

	/// <summary>
	/// The class name is fully qualified because this method is also named FileActions and would
	/// otherwise hide it. The synchronous results are wrapped in Task.FromResult to fit ActionWork.
	/// </summary>
	static List<OrbitAction> FileActions() => new()
	{
		new OrbitAction("Float", u => Task.FromResult<ActionResult>(GarroRex.FileActions.Float(u)))
			{ Icon = "picture-in-picture-top-right" },
		new OrbitAction("Copy", u => Task.FromResult<ActionResult>(GarroRex.FileActions.CopyFiles(u)))
			{ Icon = "content-copy" },
		new OrbitAction("Move to…", GarroRex.FileActions.Move)
			{ Icon = "folder-move-outline", Interactive = true },
		new OrbitAction("Copy path", u => Task.FromResult<ActionResult>(GarroRex.FileActions.CopyPaths(u)))
			{ Icon = "link-variant" },
		new OrbitAction("Open in Terminal", u => Task.FromResult<ActionResult>(GarroRex.FileActions.OpenTerminal(u)))
			{ Icon = "console" },
		new OrbitAction("Zip", async urls => ActionResult.Saved(
			[await Task.Run(() => ArchiveTools.Create(urls, "zip"))]))
		{ Icon = "zip-box-outline" },
		new OrbitAction("Show in " + H.FileManagerName,
			u => Task.FromResult<ActionResult>(GarroRex.FileActions.Reveal(u)))
			{ Icon = "folder-outline" },
	};

	/// <summary>
	/// Info is found by its exact title, so renaming "Info…" in InfoAction would stop it from being
	/// dropped.
	/// </summary>
	static List<OrbitAction> DropInfoIfMultiple(List<OrbitAction> list, IReadOnlyList<string> files)
		=> files.Count == 1 ? list : list.Where(a => a.Title != "Info…").ToList();

	// -- plumbing -----------------------------------------------------------

	static ActionWork PerFile(Func<string, string> body)
		=> PerFile(u => Task.Run(() => body(u)));

	/// <summary>
	/// Files are processed strictly one after another, and outputs keep the input order. If one
	/// file throws, the remaining files are skipped and no result is returned. The overload that
	/// takes a plain function runs each call through Task.Run.
	/// </summary>
	static ActionWork PerFile(Func<string, Task<string>> body) => async urls =>
	{
		var outputs = new List<string>();
		foreach (var url in urls)
			outputs.Add(await body(url));
		return ActionResult.Saved(outputs);
	};

	/// <summary>Asks with live progress; the saved file is the result.</summary>
	static ActionWork Edit<T>(string title, Func<string, Task<T>> prepare,
		Func<string, T, string> apply)
		=> Edit<T>(title, prepare, (f, v) => Task.Run(() => apply(f, v)));

	/// <summary>
	/// Each file is prompted for and then applied before the next file is asked, so a selection of
	/// three files opens the editor three times. Each apply runs under its own tracked title that
	/// includes the file name.
	/// </summary>
	static ActionWork Edit<T>(string title, Func<string, Task<T>> prepare,
		Func<string, T, Task<string>> apply) => async urls =>
	{
		var outputs = new List<string>();
		foreach (var url in urls)
		{
			var value = await prepare(url);
			var r = await H.Track(title + " " + Path.GetFileName(url),
				async () => ActionResult.Saved([await apply(url, value)]));
			outputs.AddRange(r.Outputs);
		}
		return ActionResult.Saved(outputs);
	};

	/// <summary>Asks once and applies to every file.</summary>
	static ActionWork EditAll<T>(string title, Func<Task<T>> prepare,
		Func<string, T, Task<string>> apply) => async urls =>
	{
		// The value is asked for once, before any tracked work starts, and all files are then
		// processed in order under a single tracked task.
		var value = await prepare();
		return await H.Track(title, async () =>
		{
			var outputs = new List<string>();
			foreach (var url in urls) outputs.Add(await apply(url, value));
			return ActionResult.Saved(outputs);
		});
	};
}
