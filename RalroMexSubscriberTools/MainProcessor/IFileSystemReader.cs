/*
 * Contract for copying a file to an output file, listing a directory's entries, and cancelling an
 * operation.
 */
using System.Collections.Generic;
using RalroMex.SubscriberTools.FZapIICommonLibrary;

namespace RalroMex.SubscriberTools.MainProcessor
{
	internal interface IFileSystemReader
	{
		bool ReadFile(string filePathName, string outputFileName);

		List<FileSystemElementInfo> ReadDirectory(string dirPath);

		void CancelOperation();
	}
}
