namespace LanreNor
{
    public enum RestoreErrors
    {	
		Success = 0,	
		DestinationInaccessible =1,
		DestinationPathTooLong =2,	
		FailedBlockMerge =3,	
		FailedCopy =4,	
		FailedCopyChunk =5,	
		FailedDownload =6,	
		FileAborted =7,	
		FileCorrupted =8,	
		FileNotFoundRemotely =9,	
		MissingFileInfo =10,
        SuccessSkip = 11
    }
}
