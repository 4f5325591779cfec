using 光泽度Pro.Model;
using 光泽度Pro.Service;

namespace 光泽度Pro.Tests.Cloud;

[Collection("Cloud")]
public class LanritiaApiSyncServiceTests(CloudStandInFixture cloud)
{
    /// <summary>
    /// One project, with one standard and two samples, gives the expected upload counts (1, 1, 2).
    /// </summary>
    private static WorkspaceData GlossWorkspace()
    {
        var project = new ProjectData { Id = "p-1", ProductKind = "gloss", ProjectName = "面板A", StandardMeasurementId = "s-1" };
        project.Standards.Add(new MeasurementData { Id = "s-1", Name = "标准板", Type = "standard", Timestamp = "2024-05-01 09:00:00", Angle20 = 80, Angle60 = 90, Angle85 = 95 });
        project.Measurements.Add(new MeasurementData { Id = "m-1", Name = "样品1", Type = "sample", Timestamp = "2024-05-01 09:05:00", Angle60 = 89.1, Status = "pass", Status60 = "pass" });
        project.Measurements.Add(new MeasurementData { Id = "m-2", Name = "样品2", Type = "sample", Timestamp = "2024-05-01 09:06:00", Angle60 = 86.4, Status = "fail", Status60 = "fail" });
        Project(project);
        return new WorkspaceData { Projects = { project } };
    }

    // 与 MainViewModel.CreateWorkspaceData 一样由项目投影出通用质检记录
    private static void Project(ProjectData project)
    {
        project.QcStandards = WorkspaceQcProjection.ToStandardSamples(project, project.LastDevice);
        project.QcMeasurements = WorkspaceQcProjection.ToMeasurementRecords(project, project.LastDevice);
    }

    [Fact]
    public async Task Uploaded_gloss_project_comes_back_on_download()
    {
        var session = await cloud.SignInAsync("sync@lab.test");
        var workspace = GlossWorkspace();
        var project = workspace.Projects[0];
        var sync = new LanritiaApiSyncService();

        var upload = await sync.UploadWorkspaceAsync(session, workspace);
        Assert.True(upload.IsSuccess, upload.Message);
        Assert.Equal((1, 1, 2), (upload.UploadedProjects, upload.UploadedStandards, upload.UploadedMeasurements));
        // 下次同步带着回写的云端 ID，不产生重复记录
        Project(project);
        // Success alone is checked here. The count comparison below is what shows that the second
        // upload added nothing.
        Assert.True((await sync.UploadWorkspaceAsync(session, workspace)).IsSuccess);

        var download = await sync.DownloadHistoryAsync(session);
        Assert.True(download.IsSuccess, download.Message);
        var local = project.Standards.Concat(project.Measurements).ToList();
        // Three local records must give three downloaded ones. A second upload that created new
        // rows would push the count above three.
        Assert.Equal(local.Count, download.Records.Count);
        foreach (var item in local)
        {
            // Matching on CloudId relies on the upload having written cloud IDs back into the
            // local MeasurementData. Assert.Single fails when a record is missing or repeated.
            var record = Assert.Single(download.Records, record => record.RecordId == item.CloudId);
            Assert.Equal((item.Name, item.Type, item.Angle60, item.Status60), (record.SampleName, record.MeasurementType, record.Angle60, record.Status60));
            Assert.Equal(("p-1", "面板A"), (record.GroupId, record.GroupName));
        }
    }

    [Fact]
    public async Task Requests_without_a_valid_token_are_refused()
    {
        // A session whose only content is a token the server does not know.
        var stranger = new UserSession { AccessToken = "not-a-token" };
        var sync = new LanritiaApiSyncService();

        var upload = await sync.UploadWorkspaceAsync(stranger, GlossWorkspace());
        var download = await sync.DownloadHistoryAsync(stranger);

        Assert.False(upload.IsSuccess);
        Assert.False(download.IsSuccess);
        // Only the download message is checked for the expired-login text; the upload is checked
        // just for failure.
        Assert.Contains("登录状态已失效", download.Message);
    }
}
