/*
 * Compares two folder trees file by file and keeps the results as a tree of items keyed by
 * relative path. The constructor lists both sides and builds one directory item per path prefix
 * and one file item per file. It settles right away the files that exist on only one side or that
 * already have a result in the shared cache, and queues the rest. Run then starts worker threads
 * that drain the queue and compare each pair either as bytes or as text lines. Each worker writes
 * the result into the item, folds it up through the parent folders and stores it in the cache.
 * MakeFlatList reads the finished tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lidgren.Core;

namespace DiffCore
{
	/// <summary>
	/// TItem must be a class with a parameterless constructor so the tree can create items with new
	/// TItem() and then fill them through Init.
	/// </summary>
	public sealed class FolderCompare<TItem> where TItem : class, IFolderCompareItem<TItem>, new()
	{
		private readonly DiffRules m_rules = new DiffRules();
		private readonly int m_concCount;
		private Thread[] m_threads;
		private readonly List<GitIgnoreFile> m_leftIgnores;
		private readonly List<GitIgnoreFile> m_rightIgnores;
		/// <summary>
		/// Result cache keyed by the XOR of the hashes of the two full paths; every read and write
		/// in this class locks the dictionary itself, and XOR makes the key the same whichever side
		/// a path is on.
		/// </summary>
		private Dictionary<ulong, FolderItemDifference> m_cache;

		/// <summary>
		/// Top-level items; deeper items live in each item's Children, and every key is the whole
		/// relative prefix, such as "a\b\", not just the last name.
		/// </summary>
		public Dictionary<string, TItem> m_roots = new Dictionary<string, TItem>();

		/// <summary>
		/// Files still waiting for a compare; the queue also serves as the lock for progress
		/// reporting.
		/// </summary>
		Queue<TItem> m_filesToProcess = new Queue<TItem>();
		/// <summary>
		/// Files settled in the constructor, either present on one side only or found in the cache;
		/// they never enter the queue but still count towards progress.
		/// </summary>
		private int m_preProcessedCount;
		private int m_totalProcessCount;

		public FolderCompare(string leftBasePath, string rightBasePath, List<GitIgnoreFile> leftIgnores, List<GitIgnoreFile> rightIgnores, Dictionary<ulong, FolderItemDifference> cache, int concurrentCount = 4)
		{
			m_concCount = concurrentCount;
			m_leftIgnores = leftIgnores;
			m_rightIgnores = rightIgnores;
			m_cache = cache;

			// make full path
			leftBasePath = System.IO.Path.GetFullPath(leftBasePath);
			rightBasePath = System.IO.Path.GetFullPath(rightBasePath);

			// ensure ends with slash
			if (!leftBasePath.EndsWith(Path.DirectorySeparatorChar))
				leftBasePath += Path.DirectorySeparatorChar;
			if (!rightBasePath.EndsWith(Path.DirectorySeparatorChar))
				rightBasePath += Path.DirectorySeparatorChar;

			// save them
			LeftBasePath = leftBasePath;
			RightBasePath = rightBasePath;

			// check existance
			if (System.IO.Directory.Exists(leftBasePath) == false || System.IO.Directory.Exists(rightBasePath) == false)
				return;

			// create hashset
			var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// relativePaths ignores case, so names that differ only in case on the two sides
			// become a single item.
			var leftfiles = FolderUtils.GetAllFiles(leftBasePath);
			var leftFileSet = new HashSet<string>(leftfiles, StringComparer.OrdinalIgnoreCase);
			foreach (var fil in leftfiles)
				relativePaths.Add(fil.Substring(leftBasePath.Length));

			var rightfiles = FolderUtils.GetAllFiles(rightBasePath);
			HashSet<string> rightFileSet = new HashSet<string>(rightfiles, StringComparer.OrdinalIgnoreCase);
			foreach (var fil in rightfiles)
				relativePaths.Add(fil.Substring(rightBasePath.Length));

			m_preProcessedCount = 0;
			// Each path is walked one separator at a time; for "a\b\c.txt" the keys are "a\" at
			// depth 0, "a\b\" at depth 1 and "a\b\c.txt" at depth 2. Existing directory items are
			// reused, and missing ones are created with the previous level as parent.
			foreach (var fil in relativePaths)
			{
				int depth = -1;

				TItem itm = null;
				var parentChildDict = m_roots;

				int a = 0;
				while (true)
				{
					depth++;
					int idx = fil.IndexOf(Path.DirectorySeparatorChar, a);
					var item = idx == -1 ? fil : fil.Substring(0, idx + 1);
					a = idx + 1;

					if (parentChildDict.TryGetValue(item, out var exists) == false)
					{
						// is this a directory only item?
						if (idx != -1) // not last item, a directory
						{
							var dir = new TItem();
							// Directories start as Enqueued with minimum times and -1 lengths;
							// PropagateDiffChange later replaces that state with the summary of
							// their children.
							dir.Init(this, depth, StringUtils.LastPathItemNoEndingSlash(item), item, false, true, false, FolderItemDifference.Enqueued, itm, DateTime.MinValue, DateTime.MinValue, -1, -1);
							parentChildDict[item] = dir;
							parentChildDict = dir.Children;
							itm = dir;
							continue;
						}

						string leftFile = LeftBasePath + fil;
						string rightFile = System.IO.Path.GetFullPath(RightBasePath + fil);

						FolderItemDifference difference = FolderItemDifference.Enqueued;

						// A left rule matching the left path, or a right rule matching the right
						// path, only sets the item's ignore flag; the file is still built and
						// compared.
						bool ignore = false;
						if (m_leftIgnores != null)
							foreach (var ignorefile in m_leftIgnores)
							{
								if (ignorefile.IsMatch(leftFile))
								{
									ignore = true;
									break;
								}
							}

						if (ignore == false && m_rightIgnores != null)
							foreach (var ignorefile in m_rightIgnores)
							{
								if (ignorefile.IsMatch(rightFile))
								{
									ignore = true;
									break;
								}
							}

						FileInfo linfo = null;
						FileInfo rinfo = null;

						bool leftExists = leftFileSet.Contains(leftFile);
						if (leftExists)
							linfo = new FileInfo(leftFile);

						bool rightExists = rightFileSet.Contains(rightFile);
						if (rightExists)
							rinfo = new FileInfo(rightFile);

						bool isBinary;

						// When only one side exists the result is settled now, and binary
						// detection reads whichever file is there.
						if (leftExists && rightExists == false)
						{
							difference = FolderItemDifference.OnlyInLeft;
							isBinary = BinaryDetection.IsBinaryFast(leftFile);
						}
						else if (rightExists && leftExists == false)
						{
							difference = FolderItemDifference.OnlyInRight;
							isBinary = BinaryDetection.IsBinaryFast(rightFile);
						}
						else
						{
							isBinary = BinaryDetection.IsBinaryFast(leftFile) || BinaryDetection.IsBinaryFast(rightFile);

							// immediate result from cache; key is the xor of both file name hashes
							if (cache != null)
							{
								var hLeft = HashUtil.HashLower64(leftFile.AsSpan());
								var hRight = HashUtil.HashLower64(rightFile.AsSpan());
								var hItem = hLeft ^ hRight;

								lock (cache)
								{
									// A cache hit keeps the file out of the queue and adds it to
									// the preprocessed count below.
									if (cache.TryGetValue(hItem, out var diff))
										difference = diff;
								}
							}
						}

						var fileItem = new TItem();
						fileItem.Init(this, depth, StringUtils.LastPathItem(item), item, ignore, false, isBinary, difference, itm, leftExists ? linfo.LastWriteTimeUtc : DateTime.MinValue, rightExists ? rinfo.LastWriteTimeUtc : DateTime.MinValue, leftExists ? linfo.Length : -1, rightExists ? rinfo.Length : -1);

						parentChildDict[item] = fileItem;

						if (difference == FolderItemDifference.Enqueued)
							m_filesToProcess.Enqueue(fileItem);
						else
							m_preProcessedCount++;

						break;
					}
					else
					{
						parentChildDict = exists.Children;
						itm = exists;
						if (idx == -1)
							break;
					}
				}
			}
		}

		public string LeftBasePath
		{
			get;
			private set;
		}

		public string RightBasePath
		{
			get;
			private set;
		}

		public bool ShowDirs
		{
			get;
			set;
		}

		/// <summary>
		/// Makes a flat list of the results, also includes directories if includeDirs is true
		/// </summary>
		public List<TItem> MakeFlatList(bool includeDirs, bool dirsOnTop)
		{
			var retval = new List<TItem>();
			if (includeDirs)
			{
				AddFlat(retval, m_roots.Values,dirsOnTop);
			}
			else
			{
				AddFiles(retval, m_roots.Values);

				// Without directories the files come out in one list sorted by relative path with
				// the default string comparer, which is culture-sensitive.
				retval.Sort((a, b) => { return Comparer<string>.Default.Compare(a.RelativePath, b.RelativePath); });
			}
			return retval;
		}

		/// <summary>
		/// Depth-first walk that collects only file items; directory items are descended into but
		/// never added.
		/// </summary>
		void AddFiles(List<TItem> retval, IEnumerable<TItem> values)
		{
			foreach (var child in values)
			{
				if (child.IsDirectory)
				{
					if (child.Children != null && child.Children.Count > 0)
						AddFiles(retval, child.Children.Values);
				}
				else
				{
					retval.Add(child);
				}
			}
		}

		/// <summary>
		/// Adds each item before its children, so the list reads like the tree. With dirsOntop set,
		/// siblings are sorted with directories first and then by relative path.
		/// </summary>
		void AddFlat(List<TItem> retval, IEnumerable<TItem> values,bool dirsOntop)
		{
			if (dirsOntop)
			{
				var l = new List<TItem>(values);
				l.Sort((a, b) =>
				{
					if (a.Parent == b.Parent)
					{
						if (a.IsDirectory && !b.IsDirectory)
							return -1;
						if (b.IsDirectory && !a.IsDirectory)
							return 1;
					}

					return Comparer<string>.Default.Compare(a.RelativePath, b.RelativePath);
				});

				values = l;
			}

			foreach (var child in values)
			{
				// Refreshing here gives a folder whose children have all finished, but which is
				// still pending, its summary before it is listed.
				if (child.IsDirectory)
					PropagateDiffChange(child,false);

				retval.Add(child);
				if (child.Children != null && child.Children.Count > 0)
				{
					AddFlat(retval, child.Children.Values, dirsOntop);
				}
			}
		}

		/// <summary>
		/// Starts m_concCount background threads that share the queue. With waitForCompletion false
		/// the method returns at once; results then fill in later, and the progress callback runs
		/// on the worker threads.
		/// </summary>
		public void Run(bool waitForCompletion, Action<int, float> progress)
		{
			// The total is taken before any worker starts, so it is the fixed base for the
			// progress fraction.
			m_totalProcessCount = m_filesToProcess.Count;
			m_threads = new Thread[m_concCount];
			for (int i = 0; i < m_concCount; i++)
			{
				var thread = new Thread(Worker);
				thread.IsBackground = true;
				m_threads[i] = thread;
				thread.Start(progress);
			}

			if(waitForCompletion==false)
				return;

			// workers leave once the queue is empty, after their last file
			foreach (var thread in m_threads)
				thread.Join();
		}

		/// <summary>
		/// Reports the number of items finished and the fraction of the queue drained. Example: 10
		/// queued, 4 left and 3 preprocessed gives progress(9, 0.6). Worker calls this while
		/// already holding the queue lock, which works because C# locks can be re-entered by the
		/// same thread.
		/// </summary>
		private void PerformProgressUpdate(Action<int,float> progress)
		{
			lock (m_filesToProcess)
			{
				// new up the progress
				var count = m_filesToProcess.Count;
				var done = m_totalProcessCount - count;
				var perc = m_totalProcessCount == 0 ? 0f : (float)done / m_totalProcessCount;
				progress(m_preProcessedCount + done, perc);
			}
		}

		/// <summary>
		/// Each worker owns two 1 MB buffers for binary compares and takes one item per lock until
		/// the queue is empty.
		/// </summary>
		private void Worker(object progressAction)
		{
			Action<int, float> progress = (progressAction as Action<int, float>);

			// make read buffers
			var bufferA = new byte[1024 * 1024];
			var bufferB = new byte[1024 * 1024];

			for (;;)
			{
				TItem item;
				lock (m_filesToProcess)
				{
					if (m_filesToProcess.Count <= 0)
					{
						PerformProgressUpdate(progress);
						break;
					}
					item = m_filesToProcess.Dequeue();
				}

				// Items whose result is already set are skipped.
				if (item.Difference != FolderItemDifference.Enqueued)
					continue;

				item.Difference = FolderItemDifference.Processing;

				var leftFile = Path.GetFullPath(LeftBasePath + item.RelativePath);
				var rightFile = Path.GetFullPath(RightBasePath + item.RelativePath);
				long leftLen = -1;
				long rightLen = -1;

				var difference = FolderItemDifference.Identical;

				// When both sides resolve to the same file, it counts as Identical without being
				// read.
				if (leftFile.Equals(rightFile, StringComparison.OrdinalIgnoreCase) == false)
				{
					// Binary files are compared as bytes; the result or the exception text goes
					// straight into the item, and the parent is refreshed even on failure.
					if (BinaryDetection.IsBinary(leftFile) || BinaryDetection.IsBinary(rightFile))
					{
						// need to do binary compare
						try
						{
							if (BinaryCompare.FilesEqual(leftFile, rightFile, bufferA, bufferB))
								item.Difference = FolderItemDifference.Identical;
							else
								item.Difference = FolderItemDifference.BinaryDifferent;
						}
						catch (Exception ex)
						{
							item.Difference = FolderItemDifference.Exception;
							item.Comment = ex.ToString();
						}
						finally
						{
							PropagateDiffChange(item.Parent);
						}
						continue;
					}

					try
					{
						// Text files are compared line by line. While every line so far has
						// matched exactly, equal-length lines with equal exact hashes count as
						// equal. Otherwise the whitespace-normalized hashes decide: equal hashes
						// mark the file WhitespaceDifferent and reading goes on, while unequal
						// hashes end it as Different.
						Hasher hashMaker = new Hasher();

						using (var leftStream = new FileStream(leftFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							leftLen = leftStream.Length;
							var leftReader = new System.IO.StreamReader(leftStream);
							using(var rightStream = new FileStream(rightFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{
								rightLen = rightStream.Length;
								var rightReader = new System.IO.StreamReader(rightStream);

								while (true)
								{

									var lline = leftReader.ReadLine();
									var rline = rightReader.ReadLine();

									// One file ending before the other means the line counts
									// differ.
									if (lline == null)
									{
										if (rline == null)
											break; // files identical!
										difference = FolderItemDifference.Different;
										break;
									}

									if (rline == null)
									{
										difference = FolderItemDifference.Different;
										break;
									}

									ReadOnlySpan<char> lArr = lline.AsSpan();
									ReadOnlySpan<char> rArr = rline.AsSpan();

									// immediate match?
									if (difference == FolderItemDifference.Identical && lline.Length == rline.Length)
									{
										hashMaker.Reset(0xc6a4a7935bd1e995uL);
										hashMaker.Add(lArr);
										var hL = hashMaker.Finalize32();

										hashMaker.Reset(0xc6a4a7935bd1e995uL);
										hashMaker.Add(rArr);
										var hR = hashMaker.Finalize32();

										if (hL == hR)
											continue;
									}

									// this is a bit hairy to make it run faster
									var lnormhash = HashHelper.HashIgnoreWhitespace(in lArr, true, m_rules.Delimiters, false, out _);
									var rnormhash = HashHelper.HashIgnoreWhitespace(in rArr, true, m_rules.Delimiters, false, out _);

									// compare the whitespace normalized hashes
									if (lnormhash != rnormhash)
									{
										difference = FolderItemDifference.Different;
										break;
									}

									// Once this is set, difference is no longer Identical, so
									// every later line skips the exact-hash shortcut and uses the
									// normalized compare.
									difference = FolderItemDifference.WhitespaceDifferent;
								}
							}
						}
					}
					catch (Exception ex)
					{
						item.Difference = FolderItemDifference.Exception;
						item.Comment = ex.ToString();
						PropagateDiffChange(item.Parent);
						continue;
					}
				}

				item.Difference = difference;
				// ReadLine drops line terminators, so files with equal lines but unequal byte
				// lengths, for example with different line endings, are reported as
				// WhitespaceDifferent.
				if (item.Difference == FolderItemDifference.Identical && leftLen != rightLen)
					item.Difference = FolderItemDifference.WhitespaceDifferent;

				PropagateDiffChange(item.Parent);

				// remember this result for future compares
				if (m_cache != null)
				{
					// The key is built from the same full-path hashes the constructor uses, so the
					// next compare of this pair can settle it without reading.
					lock (m_cache)
					{
						var hLeft = HashUtil.HashLower64(leftFile.AsSpan());
						var hRight = HashUtil.HashLower64(rightFile.AsSpan());
						var hItem = hLeft ^ hRight;

						m_cache[hItem] = item.Difference;
					}
				}

				PerformProgressUpdate(progress);
			}
		}

		/// <summary>
		/// Recomputes a folder from its children and then walks up to the root. Example: children
		/// Identical and Identical set one flag bit, so the folder becomes Identical, while
		/// Identical and Different set two bits and give Mixed. It stops at the first child still
		/// Enqueued or Processing, which leaves the folder pending until its last child reports.
		/// </summary>
		public static void PropagateDiffChange(TItem folder, bool forceRefresh=false)
		{
			if (folder == null)
				return;

			// special case, actual file; dont do anything
			if (forceRefresh == false && folder.Difference != FolderItemDifference.Processing && folder.Difference != FolderItemDifference.Enqueued)
				return;

			// if the folder has no children (even filtered ones), check if the folder actually doesnt exist anywhere; i.e. is "ignored" too
			if (folder.Children == null || folder.Children.Count <= 0)
			{
				if (folder.Difference != FolderItemDifference.Identical)
				{
					folder.Difference = FolderItemDifference.Identical;

					PropagateDiffChange(folder.Parent, forceRefresh);
				}
				return;
			}

			// figure out what status my children have:
			FolderItemDifferenceFlags changes = FolderItemDifferenceFlags.None;
			var vals = folder.Children.Values;
			FolderItemDifference lastDif = FolderItemDifference.Mixed;
			foreach (var i in vals)
			{
				lastDif = i.Difference;
				if (lastDif == FolderItemDifference.Enqueued || lastDif == FolderItemDifference.Processing)
					return; // no propagation

				// Each result value sets its own bit, so the enum values must stay below 32.
				changes |= (FolderItemDifferenceFlags)(1 << (int)i.Difference);
			}

			if (BitUtils.CountSetBits((uint)changes) == 1)
			{
				// all same result (all identical, or all different, or all onlyinleft, or all only in right)
				folder.Difference = lastDif;
			}
			else
			{
				folder.Difference = FolderItemDifference.Mixed;
			}

			PropagateDiffChange(folder.Parent, forceRefresh);
		}
	}
}
