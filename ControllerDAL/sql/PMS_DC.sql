-- PMS_DC: the process data of every line in integrated mode with MES, kept by Corp and LineID.
CREATE DATABASE [PMS_DC]
GO
USE [PMS_DC]
GO
CREATE TABLE [dbo].[t_MFG_ProcessDataCollection](
	[ID] [bigint] IDENTITY(1,1) NOT NULL,
	[Corp] [nvarchar](50) NULL,
	[LineID] [int] NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[ProcessType] [int] NULL,
	[AttributeID] [nvarchar](50) NULL,
	[AttributeValue] [nvarchar](50) NULL,
	[CreateTime] [datetime] NULL)
