<%@ WebHandler Language="C#" Class="_341147_UploadExample.Web.SampleUploadHandler" %>
