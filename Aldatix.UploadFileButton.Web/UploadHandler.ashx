<%@ WebHandler Language="C#" Class="Aldatix.UploadFileButton.Web.UploadHandler" %>
