-- Stand-in for the meter-data store (pqData): the interval readings, and the stored procedure
-- power_quality_query(account, start, end, channel) kept as the SELECT that AdoDataConnection
-- runs for it, with its arguments bound in order.

CREATE TABLE IntervalData
(
    account VARCHAR(200) NOT NULL,
    channel VARCHAR(200) NOT NULL,
    end_date DATETIME NOT NULL,
    interval_length INT NOT NULL,
    unit_of_measure_id VARCHAR(20) NOT NULL,
    p_usage FLOAT NOT NULL
);

INSERT INTO IntervalData VALUES ('A-100', '1', '2021-03-04 07:45:00', 900, 'KWH_DEL', 250);
INSERT INTO IntervalData VALUES ('A-100', '1', '2021-03-04 08:00:00', 900, 'KWH_DEL', 500);
INSERT INTO IntervalData VALUES ('A-100', '1', '2021-03-04 08:15:00', 900, 'KWH_DEL', 125);
INSERT INTO IntervalData VALUES ('A-200', '1', '2021-03-04 07:45:00', 900, 'KWH_DEL', 250);
INSERT INTO IntervalData VALUES ('A-200', '1', '2021-03-04 08:00:00', 900, 'KWH_DEL', 250);
INSERT INTO IntervalData VALUES ('A-200', '1', '2021-03-05 08:00:00', 900, 'KWH_DEL', 999);

CREATE TABLE StoredProcedure
(
    Name VARCHAR(200) NOT NULL PRIMARY KEY,
    Body TEXT NOT NULL
);

INSERT INTO StoredProcedure VALUES ('power_quality_query',
    'SELECT end_date, interval_length, unit_of_measure_id, p_usage FROM IntervalData WHERE account = {0} AND end_date >= {1} AND end_date <= {2} AND channel = {3} ORDER BY end_date');
