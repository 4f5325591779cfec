using 光泽度Pro.Model;

namespace 光泽度Pro.Service;

/// <summary>
/// 云同步服务：拉取云端历史记录，上传本地工作区。
/// </summary>
public interface ISyncService
{
    Task<CloudHistoryDownloadResult> DownloadHistoryAsync(UserSession session);

    Task<SyncResult> UploadWorkspaceAsync(UserSession session, WorkspaceData workspace);
}
