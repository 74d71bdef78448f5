PRINT 'Update done';
