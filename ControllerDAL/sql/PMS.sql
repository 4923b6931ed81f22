-- PMS: the plant's database in integrated mode (process records of every line).
CREATE DATABASE [PMS]
GO
USE [PMS]
GO
CREATE TABLE [dbo].[t_MFG_ProcessTypeRecord](
	[ID] [bigint] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[ProcessType] [int] NULL,
	[ProcessSN] [int] NULL,
	[AttributeGroup] [nvarchar](50) NULL,
	[AttributeID] [nvarchar](50) NULL,
	[AttributeValue] [nvarchar](50) NULL)
