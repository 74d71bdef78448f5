PRINT 'Preparing the update';
